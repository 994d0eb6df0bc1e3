/*
 * Holds the values a caller supplies for a delegation grant as one immutable record, with six
 * required values and the rest optional.
 */
namespace Catalog.RegistryClaimClient;

/// <summary>
/// Parameters after ClientAssertedTime default to null, so callers can leave them out; record
/// equality compares lists by reference, so equal contents in separate list instances still compare
/// unequal.
/// </summary>
public sealed record DelegationGrantInputs(
    string Subject,
    string CprOperatorId,
    string ClientIdempotencyKey,
    string GranteeKeyFingerprint,
    IReadOnlyList<string> Operations,
    DateTime ClientAssertedTime,
    DateTime? ExpiresAt = null,
    IReadOnlyList<string>? StoreRoles = null,
    IReadOnlyList<string>? AnchorRegistryTypes = null,
    long? RangeStart = null,
    long? RangeEnd = null,
    string? Kind = null,
    long? SequenceNumber = null,
    string? PreviousClaimId = null,
    IReadOnlyList<string>? StoreLabels = null);
