namespace Catalog.RegistryClaimClient;

/// <summary>
/// Operator-supplied inputs for <c>revoke.delegation</c>. The original grant
/// is referenced by <see cref="RevokesGrantClaimId"/>.
/// </summary>
public sealed record DelegationRevokeInputs(
    string Subject,
    string CprOperatorId,
    string ClientIdempotencyKey,
    string RevokesGrantClaimId,
    DateTime ClientAssertedTime,
    long? SequenceNumber = null,
    string? PreviousClaimId = null);
