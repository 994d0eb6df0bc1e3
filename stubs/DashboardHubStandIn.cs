// Stand-in for the dashboard hub (module-ipc WebSocket) and the CPR peer behind it, which can't be
// had here. It speaks ModuleHubClient's frames on /module-ipc: register-module goes through the
// project's RegisterModuleHandler, and every later request is verified against the key accepted for
// its connection over the bytes the project's CrossModuleCanonical builder gives, then answered from
// what it was sent: asset ids, asset registrations (recorded at the CPR stand-in) and hybrid blob
// signatures by a key held per machine fingerprint.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Catalog.CanonicalJson;
using Catalog.Dashboard;
using Catalog.HybridCrypto;
using Catalog.ModuleIpc;

namespace Security.Stubs;

/// <summary>
/// Each socket gets a random connection id in its hello frame, and fragments are joined before
/// parsing. Frames that are not "request" get no reply, and any not addressed to "cpr" get
/// unknown-peer. register-module runs through the project handler with the connection id injected.
/// Every other mode needs a key registered for that connection and requester, and its answer is
/// built only after the Ed25519 signature over the builder's bytes verifies. A reused idempotency
/// token gives back the same asset ids. sign-blob makes a hybrid key for a fingerprint on first use
/// and reuses it after that.
/// </summary>
public sealed class DashboardHubStandIn
{
    public const string PeerServiceId = "cpr";

    private readonly CprRegistryStandIn _cpr;
    private readonly string _operatorId;
    private readonly ModuleIdentity _identity = ModuleIdentity.Generate();
    private readonly InMemoryCrossModulePublicKeyDirectory _directory = new();
    private readonly RegisterModuleHandler _registerHandler;
    private readonly JcsSerializer _jcs = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, List<string>> _idsByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _kindByAssetId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (byte[] PublicKey, byte[] Seed)> _keysByFingerprint = new(StringComparer.Ordinal);
    private long _sequentialId;

    public DashboardHubStandIn(CprRegistryStandIn cpr, string operatorId, CatalogLogger log)
    {
        if (operatorId.Contains('.')) throw new ArgumentException("The operator id holds no '.'.", nameof(operatorId));
        _cpr = cpr;
        _operatorId = operatorId;
        _registerHandler = new RegisterModuleHandler(PeerServiceId, _identity, _directory, log);
    }

    public void Map(WebApplication app)
    {
        app.Map(ModuleHubClient.Path, async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await ServeAsync(socket, Guid.NewGuid().ToString("N"), context.RequestAborted);
        });
    }

    private async Task ServeAsync(WebSocket socket, string connectionId, CancellationToken ct)
    {
        await SendAsync(socket, new { type = "hello", connectionId }, ct);
        var buffer = new byte[64 * 1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult read;
                do
                {
                    read = await socket.ReceiveAsync(buffer, ct);
                    if (read.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, read.Count);
                } while (!read.EndOfMessage);

                using var doc = JsonDocument.Parse(message.ToArray());
                var frame = doc.RootElement;
                if (Str(frame, "type") != "request" || !frame.TryGetProperty("payload", out var payload)) continue;
                var requestId = Str(payload, "requestId");
                var (ok, result, reason) = Str(frame, "to") == PeerServiceId
                    ? Handle(connectionId, Str(frame, "mode") ?? "", payload)
                    : (false, null, "unknown-peer");
                await SendAsync(socket, ok
                    ? new { type = "response", requestId, ok, result, reason = (string?)null }
                    : new { type = "response", requestId, ok, result = (object?)null, reason }, ct);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }

    private (bool Ok, object? Result, string? Reason) Handle(string connectionId, string mode, JsonElement payload)
    {
        if (mode == "register-module")
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(payload.GetRawText())!;
            fields["_senderConnectionId"] = JsonSerializer.SerializeToElement(connectionId);
            var r = _registerHandler.Handle(JsonSerializer.SerializeToElement(fields));
            return r.Approved
                ? (true, new { requesterId = r.RequesterId, requestId = r.RequestId, respondedAt = r.RespondedAt,
                    responderPubkey = r.ResponderPubkeyBase64, signature = r.SignatureBase64 }, null)
                : (false, null, r.Reason);
        }

        var requestId = Str(payload, "requestId") ?? "";
        var requesterId = Str(payload, "requesterId") ?? "";
        var requestedAt = Str(payload, "requestedAt") ?? "";
        if (_directory.Get(connectionId, requesterId) is not { } key) return (false, null, "unregistered-requester");

        byte[] signed;
        Func<object> answer;
        switch (mode)
        {
            case "acquire-asset-id":
            {
                var count = payload.TryGetProperty("count", out var c) && c.TryGetInt64(out var n) ? n : 0;
                var format = Str(payload, "format") ?? "";
                var token = Str(payload, "idempotencyToken") ?? "";
                var kind = Str(payload, "kind");
                if (count < 1 || format is not ("sequential" or "shuffled")) return (false, null, "invalid-request");
                signed = CrossModuleCanonical.BuildAcquireAssetId(PeerServiceId, requestId, requesterId, requestedAt, count, format, token, kind);
                answer = () => new { operatorId = _operatorId, assetIds = Vend(token, count, format, kind ?? "") };
                break;
            }
            case "register-asset":
            {
                var assetId = Str(payload, "assetId") ?? "";
                if (!payload.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                    return (false, null, "missing-field");
                var filesDigest = Convert.ToBase64String(SHA512.HashData(_jcs.Canonicalize(files)));
                signed = CrossModuleCanonical.BuildRegisterAsset(PeerServiceId, requestId, requesterId, requestedAt,
                    assetId, filesDigest, Str(payload, "idempotencyToken") ?? "", Str(payload, "parentAssetId") ?? "");
                answer = () =>
                {
                    lock (_lock)
                        return new { claimId = _cpr.RecordRegistration(assetId, _operatorId, _kindByAssetId.GetValueOrDefault(assetId, "")) };
                };
                break;
            }
            case "sign-blob":
            {
                var fingerprint = Str(payload, "fingerprint") ?? "";
                byte[] blob;
                try { blob = Convert.FromBase64String(Str(payload, "blob") ?? ""); }
                catch (FormatException) { return (false, null, "bad-base64"); }
                signed = CrossModuleCanonical.BuildSignBlob(PeerServiceId, requestId, requesterId, requestedAt,
                    fingerprint, Convert.ToBase64String(SHA512.HashData(blob)), Str(payload, "aadDigest") ?? "");
                answer = () =>
                {
                    var (publicKey, seed) = KeyFor(fingerprint);
                    var signature = new HybridEd25519MlDsa65Signer().Sign(blob, seed, SigningProfiles.HybridEd25519MlDsa65);
                    return new { publicKey = Convert.ToBase64String(publicKey), signature = Convert.ToBase64String(signature) };
                };
                break;
            }
            default:
                return (false, null, "unknown-mode");
        }

        byte[] signature;
        try { signature = Convert.FromBase64String(Str(payload, "signature") ?? ""); }
        catch (FormatException) { return (false, null, "bad-base64"); }
        return Ed25519Verifier.Verify(key, signed, signature) ? (true, answer(), null) : (false, null, "bad-signature");
    }

    private List<string> Vend(string token, long count, string format, string kind)
    {
        lock (_lock)
        {
            if (_idsByToken.TryGetValue(token, out var earlier)) return earlier;
            var ids = new List<string>();
            for (var i = 0; i < count; i++)
            {
                var id = format == "sequential"
                    ? $"a{++_sequentialId:D15}"
                    : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                _kindByAssetId[id] = kind;
                ids.Add(id);
            }
            return _idsByToken[token] = ids;
        }
    }

    private (byte[] PublicKey, byte[] Seed) KeyFor(string fingerprint)
    {
        lock (_lock)
        {
            if (!_keysByFingerprint.TryGetValue(fingerprint, out var key))
                _keysByFingerprint[fingerprint] = key = HybridKeyGenerator.Generate();
            return key;
        }
    }

    private static Task SendAsync(WebSocket socket, object frame, CancellationToken ct) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, ct);

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
