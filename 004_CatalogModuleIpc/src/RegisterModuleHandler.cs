using System;
using System.Text.Json;
using Catalog.Dashboard;

namespace Catalog.ModuleIpc;

/// <summary>
/// Inbound handler for the ModuleIpc <c>register-module</c> request per
/// modules/cross-module.md §Identity registration. A peer (typically a
/// downstream module talking to its upstream) sends a <c>module-ipc</c>
/// request with <c>action="register-module"</c> — carrying its own Ed25519
/// public key and an Ed25519 signature over a canonical JSON form — and
/// this handler:
///
/// 1. Validates required fields are present.
/// 2. Cross-checks <c>requesterId</c> against the routing layer's
///    authenticated <c>_senderServiceId</c>.
/// 3. Validates timestamp freshness ((now − 5 min, now + 5 min)).
/// 4. Decodes the pubkey and signature from base64.
/// 5. Builds the canonical bytes locally and verifies the signature.
/// 6. Stores the accepted pubkey keyed by
///    <c>(connectionId, serviceId)</c> so subsequent <c>module-ipc</c>
///    envelopes claiming this <c>serviceId</c> are routed to the correct
///    pubkey (even if a different peer with the same ServiceId exists on
///    another connection — the cross-connection isolation the spec
///    requires).
///
/// On success, the handler returns a signed response envelope payload for
/// the caller to put inside the response frame. On failure, it returns a
/// rejection envelope and the caller surfaces it to the requester.
///
/// The handler is intentionally synchronous: verification + storage is
/// CPU-bound and bounded.
/// </summary>
public sealed class RegisterModuleHandler
{
    private readonly string _localServiceId;
    private readonly ModuleIdentity _localIdentity;
    private readonly ICrossModulePublicKeyDirectory _peerDirectory;
    private readonly TimeSpan _maxClockSkew;
    private readonly TimeProvider _time;
    private readonly CatalogLogger _log;

    public RegisterModuleHandler(
        string localServiceId,
        ModuleIdentity localIdentity,
        ICrossModulePublicKeyDirectory peerDirectory,
        CatalogLogger log,
        TimeProvider? time = null,
        TimeSpan? maxClockSkew = null)
    {
        _localServiceId   = localServiceId;
        _localIdentity    = localIdentity;
        _peerDirectory    = peerDirectory;
        _log              = log;
        _time             = time ?? TimeProvider.System;
        // The window is symmetric, so a request stamped up to this far in the future is accepted
        // as readily as one this far in the past.
        _maxClockSkew     = maxClockSkew ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Process a register-module request. <paramref name="envelope"/> is
    /// the inner JSON wrapper carried in the <c>payload</c> field of the
    /// outer ModuleIpc request envelope; the caller has already unwrapped
    /// the ModuleIpc framing.
    /// </summary>
    public Result Handle(JsonElement envelope)
    {
        string? requestId      = TryReadString(envelope, "requestId");
        string? requesterId    = TryReadString(envelope, "requesterId");
        string? requestedAtStr = TryReadString(envelope, "requestedAt");
        string? signerPubkey   = TryReadString(envelope, "signerPubkey");
        string? signature      = TryReadString(envelope, "signature");
        string? senderServiceId = TryReadString(envelope, "_senderServiceId");
        string? senderConnId    = TryReadString(envelope, "_senderConnectionId");

        // 1. Required field validation.
        if (string.IsNullOrEmpty(requestId) ||
            string.IsNullOrEmpty(requesterId) ||
            string.IsNullOrEmpty(requestedAtStr) ||
            string.IsNullOrEmpty(signerPubkey) ||
            string.IsNullOrEmpty(signature))
        {
            _log.Warn("register-module: rejected — missing-field");
            // requesterId and requestId may be null here; the rejection still echoes whatever was
            // read.
            return Result.Reject("missing-field", requesterId, requestId);
        }

        // 2. requesterId must match the routing-layer-authenticated sender.
        //    When the routing layer didn't supply _senderServiceId (for
        //    example, a test harness that bypasses the routing layer), we
        //    skip the cross-check — same posture as the no-routing-layer
        //    path elsewhere (the operator IS the routing layer in those
        //    cases, so the identity claim isn't load-bearing).
        if (!string.IsNullOrEmpty(senderServiceId) && senderServiceId != requesterId)
        {
            _log.Warn($"register-module: rejected — requesterId='{requesterId}' but _senderServiceId='{senderServiceId}'");
            return Result.Reject("requester-mismatch", requesterId, requestId);
        }

        // The connectionId is mandatory: without it we have no way to scope
        // the stored pubkey. A register-module call without a connection
        // (e.g. from an in-process path) is rejected per spec.
        if (string.IsNullOrEmpty(senderConnId))
        {
            _log.Warn($"register-module: rejected — missing _senderConnectionId for requesterId='{requesterId}'");
            return Result.Reject("missing-sender-connection-id", requesterId, requestId);
        }

        // 3. Timestamp freshness. TryParse accepts the round-trip ("o")
        //    form the signer used.
        if (!DateTimeOffset.TryParse(requestedAtStr, out DateTimeOffset requestedAt))
        {
            _log.Warn($"register-module: rejected — bad-timestamp");
            return Result.Reject("bad-timestamp", requesterId, requestId);
        }
        DateTimeOffset now = _time.GetUtcNow();
        // Duration() takes the absolute value, so skew in either direction counts; with the 5
        // minute default, a request stamped 4 minutes ahead passes and one stamped 6 minutes back
        // is rejected.
        TimeSpan skew = now - requestedAt;
        if (skew.Duration() > _maxClockSkew)
        {
            _log.Warn($"register-module: rejected — clock-skew (request={requestedAt:o}, now={now:o})");
            return Result.Reject("clock-skew", requesterId, requestId);
        }

        // 4. Decode base64 pubkey + signature.
        byte[] pubkey;
        byte[] signatureBytes;
        try
        {
            pubkey = Convert.FromBase64String(signerPubkey!);
            signatureBytes = Convert.FromBase64String(signature!);
        }
        catch (FormatException)
        {
            _log.Warn($"register-module: rejected — bad-base64");
            return Result.Reject("bad-base64", requesterId, requestId);
        }
        // Ed25519 public keys are 32 bytes; the signature length is left for the verifier to
        // judge.
        if (pubkey.Length != 32)
        {
            _log.Warn($"register-module: rejected — bad-pubkey-length ({pubkey.Length})");
            return Result.Reject("bad-pubkey-length", requesterId, requestId);
        }

        // 5. Verify signature.
        byte[] signedBytes = CrossModuleCanonical.BuildRegisterModuleRequest(
            _localServiceId, requestId!, requesterId!, requestedAtStr!, signerPubkey!);
        bool ok = Ed25519Verifier.Verify(pubkey, signedBytes, signatureBytes);
        if (!ok)
        {
            _log.Warn($"register-module: rejected — bad-signature for requesterId='{requesterId}'");
            return Result.Reject("bad-signature", requesterId, requestId);
        }

        // 6. Store accepted pubkey keyed by (connectionId, requesterId).
        _peerDirectory.Set(senderConnId, requesterId!, pubkey);
        _log.Info($"register-module: accepted for requesterId='{requesterId}' on connection='{senderConnId}'");

        // 7. Sign our response so the requester (and any other reader of
        //    the response envelope) can pin our pubkey to the wire too.
        string respondedAt = _time.GetUtcNow().ToString("o");
        string responderPubkeyB64 = _localIdentity.PublicKeyBase64;
        byte[] toSign = CrossModuleCanonical.BuildRegisterModuleResponse(
            requesterId!, requestId!, _localServiceId, respondedAt, responderPubkeyB64);
        string sigB64 = _localIdentity.SignBase64(toSign);
        return Result.Approve(requesterId!, requestId!, respondedAt, responderPubkeyB64, sigB64);
    }

    /// <summary>
    /// Absent fields and non-string values both read as null, so a numeric or object field is
    /// handled as missing.
    /// </summary>
    private static string? TryReadString(JsonElement obj, string field)
    {
        if (!obj.TryGetProperty(field, out JsonElement v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    public sealed record Result(
        bool Approved,
        string? Reason,
        string? RequesterId,
        string? RequestId,
        string? RespondedAt,
        string? ResponderPubkeyBase64,
        string? SignatureBase64)
    {
        public static Result Approve(
            string requesterId,
            string requestId,
            string respondedAt,
            string responderPubkey,
            string signature)
            => new Result(true, null, requesterId, requestId, respondedAt, responderPubkey, signature);

        /// <summary>
        /// Rejections carry no signature, so a requester cannot authenticate a rejection the way it
        /// can an approval.
        /// </summary>
        public static Result Reject(string reason, string? requesterId = null, string? requestId = null)
            => new Result(false, reason, requesterId, requestId, null, null, null);
    }
}
