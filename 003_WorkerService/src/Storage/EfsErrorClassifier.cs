/*
 * Turns a failed EFS lifecycle HTTP response into an EfsFailureKind that callers use to decide
 * whether to retry, wait, or give up. A recognised reason string decides the kind first, and the
 * HTTP status decides only when the reason is null or unknown. EfsLifecycleException runs this
 * classification once in its constructor. After the grant-memo wait, AfterGrantMemoWindow makes
 * the final call on a GrantMemo failure, with its own narrower rule.
 */
using System.Net;

namespace WorkerService.Storage;

/// <summary>
/// Classifies one specific EFS lifecycle response. Not reusable for custody;
/// EFS sequence and submission-cancel surfaces are deliberately distinct.
/// </summary>
public static class EfsErrorClassifier
{
    /// <summary>
    /// The four delays add up to 5 + 10 + 20 + 30 = 65 seconds, which matches GrantMemoWindow.
    /// </summary>
    public static readonly TimeSpan GrantMemoWindow = TimeSpan.FromSeconds(65);
    public static readonly IReadOnlyList<TimeSpan> GrantMemoDelays =
    [
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30),
    ];

    /// <summary>
    /// The reason is matched exactly and case-sensitively, so "package-sealed" and "AlreadySealed"
    /// are both listed, while a variant such as "already-sealed" falls through to the status check.
    /// </summary>
    public static EfsFailureKind Classify(HttpStatusCode status, string? reason)
    {
        switch (reason)
        {
            case "identity-unavailable": case "no-identity": case "vault-locked":
            case "dashboard-not-connected":
                return EfsFailureKind.IdentityUnavailable;
            case "part-nr-out-of-sequence": case "kek-self-wrap-race-lost":
            case "serial-conflict":
                return EfsFailureKind.OutOfSequence;
            case "package-sealed": case "AlreadySealed":
                return EfsFailureKind.AlreadySealed;
            case "submission-cancelled":
                return EfsFailureKind.SubmissionCancelled;
            case "operator-rejected": case "effective-owner-mismatch":
                return EfsFailureKind.GrantMemo;
            case "reg-unreachable": case "SignBlobFailed": case "file-io-error":
            case "sign-blob-failed": case "wrap-post-failed": case "LocalApplyFailed":
            case "kek-resolution-failed": case "db-error": case "OperatorUnreachable":
                return EfsFailureKind.Transient;
            case "OperatorRejected":
                return EfsFailureKind.GrantMemo;
            case "missing_body": case "invalid-request": case "asset-not-found":
            case "PackageNotFound": case "malformed_body": case "file-not-found":
            case "file-too-large": case "NoPartsOnDisk": case "package-not-found":
            case "no-captured-plan": case "dek-wrap-missing": case "k-pkg-recovery-failed":
            case "PartCountOutOfRange": case "publisher-mismatch": case "not-sealed":
                return EfsFailureKind.Permanent;
        }
        // Example: reason null with status 404 gives Permanent, 409 gives OutOfSequence, and 503
        // gives Transient, because any status outside 400–499 that is not listed also lands on the
        // default arm.
        return (int)status switch
        {
            401 => EfsFailureKind.IdentityUnavailable,
            403 => EfsFailureKind.GrantMemo,
            409 => EfsFailureKind.OutOfSequence,
            408 or 429 => EfsFailureKind.Transient,
            >= 400 and < 500 => EfsFailureKind.Permanent,
            _ => EfsFailureKind.Transient,
        };
    }

    /// <summary>Second EFS class (not a 403): a mismatch that persists past the grant-memo window has
    /// different owner witnesses in the package — permanent. Op-reg transport failures stay transient.</summary>
    public static EfsFailureKind AfterGrantMemoWindow(string? reason)
        => reason == "effective-owner-mismatch" ? EfsFailureKind.Permanent : EfsFailureKind.Transient;
}

/// <summary>
/// Carries the EFS operation name, HTTP status, reason code and server text, plus a Kind that is
/// fixed when the exception is built.
/// </summary>
public sealed class EfsLifecycleException : Exception
{
    public string Operation { get; }
    public HttpStatusCode Status { get; }
    public string? Reason { get; }
    public string ServerMessage { get; }
    public EfsFailureKind Kind { get; }

    /// <summary>
    /// With operation "seal", status 409, reason "serial-conflict" and message "x", the base
    /// message reads "EFS seal failed (409, serial-conflict): x".
    /// </summary>
    public EfsLifecycleException(string operation, HttpStatusCode status, string? reason, string message, Exception? inner = null)
        : base($"EFS {operation} failed ({(int)status}{(reason is null ? "" : ", " + reason)}): {message}", inner)
    {
        Operation = operation;
        Status = status;
        Reason = reason;
        ServerMessage = message;
        Kind = EfsErrorClassifier.Classify(status, reason);
    }
}
