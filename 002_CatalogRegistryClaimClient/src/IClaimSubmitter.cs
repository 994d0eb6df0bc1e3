namespace Catalog.RegistryClaimClient;

/// <summary>
/// Submits a claim envelope to a registry operator and classifies the response.
/// </summary>
public interface IClaimSubmitter
{
    Task<SubmitClaimResult> SubmitAsync(
        HttpClient http,
        string operatorBaseUrl,
        byte[] envelopeJson,
        CancellationToken ct = default);
}
