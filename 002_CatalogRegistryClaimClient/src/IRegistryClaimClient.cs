namespace Catalog.RegistryClaimClient;

/// <summary>
/// Each submit yields one of four SubmitClaimResult records; retry only SubmitTransientFailure.
/// </summary>
public interface IRegistryClaimClient
{
    /// <summary>Submits one claim and classifies the response (DPoP or PAT auth, hybrid-encrypted body).</summary>
    Task<SubmitClaimResult> SubmitClaimAsync(
        ClaimSubmissionBody body,
        string subject,
        RegistryAuthPrincipal principal,
        CancellationToken cancellationToken = default);
}
