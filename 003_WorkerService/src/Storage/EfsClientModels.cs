using System.Net;
using System.Text.Json;

namespace WorkerService.Storage;

/// <summary>Where EFS's package-lifecycle API listens (<c>Efs:BaseUrl</c>, no trailing slash).</summary>
public sealed record EfsClientServiceOptions(string BaseUrl);

/// <summary>EFS's current publishing identity, or the reason there is none.</summary>
public sealed record EfsIdentitySnapshot(bool Available, EfsPublisherIdentity? Identity, string? Reason, string? Leg);

/// <summary>The identity a package is published under, with its EFS encryption keys (base64).</summary>
public sealed record EfsPublisherIdentity(
    string Cid,
    string SigningKeyFingerprint,
    string SigningKeyPublicKey,
    string SessionId,
    string ClassicalPublicKey,
    string PqPublicKey)
{
    /// <summary>The identity in the shape EFS's identity reply carries it.</summary>
    public object ToWire() => new
    {
        cid = Cid,
        signingKeyFingerprint = SigningKeyFingerprint,
        signingKeyPublicKey = SigningKeyPublicKey,
        sessionId = SessionId,
        efsEncrypt = new { classicalPublicKey = ClassicalPublicKey, pqPublicKey = PqPublicKey },
    };
}

/// <summary>One part of a package plan: its number, first file number, files and projected size.</summary>
public sealed record EfsPlannedPart(int PartNr, int FileNumberOffset, JsonElement Files, long ProjectedCiphertextBytes);

/// <summary>How a failed EFS call should be handled.</summary>
public enum EfsFailureKind
{
    Transient,
    Permanent,
    IdentityUnavailable,
    OutOfSequence,
    AlreadySealed,
    SubmissionCancelled,
    GrantMemo,
}
