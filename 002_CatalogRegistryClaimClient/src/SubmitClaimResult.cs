namespace Catalog.RegistryClaimClient;

/// <summary>Result of one submit attempt (plan §V-SUB).</summary>
public abstract record SubmitClaimResult;

/// <summary>2xx ACCEPTED; optional VOPRF-mode <c>ack</c> parsed from the body (§17.4).</summary>
public sealed record SubmitAccepted(
    string ClaimId,
    string Subject,
    string ClaimDigest,
    DateTime ServerReceivedTime,
    long? AuthExpiresInSeconds,
    ClaimAck? Ack = null)
    : SubmitClaimResult;

/// <summary>2xx REPLAY_ACCEPTED (same body).</summary>
public sealed record SubmitReplayAccepted(
    string ClaimId,
    string Subject,
    string ClaimDigest,
    DateTime ServerReceivedTime,
    long? AuthExpiresInSeconds,
    ClaimAck? Ack = null)
    : SubmitClaimResult;

/// <summary>4xx / RFC 9457 — persistent; do not retry (§V-SUB-3).</summary>
public sealed record SubmitRejected(
    string ErrorCode,
    string Path,
    string Message,
    bool DebitApplied,
    int HttpStatus)
    : SubmitClaimResult;

/// <summary>5xx / 429 / transport — caller retries with same bytes and serial.</summary>
public sealed record SubmitTransientFailure(string Reason) : SubmitClaimResult;

/// <summary>
/// VOPRF Mode ack (§17.4 step 7): registry signature over
/// REGISTRY_V1 / SPEC_HARMONY_PD_SIGN / registry_ack v1 with payload
/// { claim_id, claim_digest }. <paramref name="Signature"/> is base64url without padding
/// (matching the wire form specified by the charter).
/// </summary>
public sealed record ClaimAck(
    string ClaimId,
    string ClaimDigest,
    string Algorithm,
    string ParameterSet,
    string PublicKey,
    string Signature);
