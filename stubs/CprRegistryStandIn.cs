// Stand-in for the CPR registry's HTTP API (a server that can't be had here). It verifies each
// claim's proof with the project's own verifiers over the project's JCS bytes, threads every subject
// by sequence_number / previous_claim_id, keeps everything in memory and answers from it.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.CanonicalJson;
using Catalog.HybridCrypto;
using Catalog.RegistryClaimClient;

namespace Security.Stubs;

/// <summary>
/// Submit first checks that the envelope holds claim and proof objects, then verifies the proof by
/// its algorithm and parameter set over the JCS bytes of the claim and keeps the SHA-512 hex of
/// those bytes as its digest. A reused client_idempotency_key replays the stored answer only when
/// the digest matches, and gives 409 otherwise. A claim carrying extensions.sequence_number must be
/// the subject's next number and, after the first, name the last threaded claim. Claim ids count
/// each subject's claims, so RecordRegistration's id takes slot 1 but is stored as no claim, and
/// /v1/claims gives 404 for it.
/// </summary>
public sealed class CprRegistryStandIn
{
    private sealed record StoredClaim(string ClaimId, string Subject, string CanonicalJson, string Digest, JsonObject Claim);

    private sealed class Asset
    {
        public List<string> ClaimIds { get; } = new();
        public string? Kind { get; set; }
        public long LastSequence { get; set; }
        public string? LastThreadClaimId { get; set; }
    }

    private readonly object _lock = new();
    private readonly JcsSerializer _jcs = new();
    private readonly CryptoProfileRegistry _verifiers = new();
    private readonly Dictionary<string, StoredClaim> _claims = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _claimIdByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Asset> _assets = new(StringComparer.Ordinal);

    public CprRegistryStandIn()
    {
        _verifiers.Register(SigningProfiles.HybridEd25519MlDsa65, new HybridEd25519MlDsa65SignatureVerifier());
        _verifiers.Register(SigningProfiles.Ed25519, new Ed25519SignatureVerifier());
        _verifiers.Register(SigningProfiles.MlDsa65, new MlDsaSignatureVerifier());
    }

    public void Map(WebApplication app)
    {
        app.MapPut("/v1/claims", async (HttpRequest request) =>
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            return Submit(doc.RootElement);
        });
        app.MapGet("/v1/assets/{id}", (string id) =>
        {
            lock (_lock)
            {
                return _assets.TryGetValue(id, out var a) && a.ClaimIds.Count > 0
                    ? Results.Json(new { latestClaimId = a.ClaimIds[^1], kind = a.Kind, claimIds = a.ClaimIds })
                    : Results.NotFound();
            }
        });
        app.MapGet("/v1/claims/{id}", (string id) => ClaimResult(id));
        app.MapGet("/v1/claims/by-token/{token}", (string token) =>
        {
            lock (_lock) return ClaimResult(_claimIdByToken.GetValueOrDefault(token) ?? "");
        });
        app.MapGet("/v1/grants/active", (string grantee_fp, int? limit) => Results.Json(new { grants = ActiveGrants(grantee_fp, limit ?? 100) }));
    }

    /// <summary>Records an asset registered through the hub: its registration claim is the asset's first.</summary>
    public string RecordRegistration(string assetId, string operatorId, string kind)
    {
        lock (_lock)
        {
            var asset = AssetOf(assetId);
            if (asset.ClaimIds.Count > 0) return asset.ClaimIds[0];
            asset.Kind = kind;
            var claimId = ClaimIds.Compose(assetId, operatorId, 1);
            asset.ClaimIds.Add(claimId);
            return claimId;
        }
    }

    private Asset AssetOf(string subject)
    {
        if (!_assets.TryGetValue(subject, out var asset)) _assets[subject] = asset = new Asset();
        return asset;
    }

    private IResult ClaimResult(string claimId)
    {
        lock (_lock)
        {
            return _claims.TryGetValue(claimId, out var c)
                ? Results.Json(new { claimId = c.ClaimId, canonicalClaimJson = c.CanonicalJson })
                : Results.NotFound();
        }
    }

    private static IResult Reject(int status, string code, string path, string message) =>
        Results.Json(new { error_code = code, path, message, debit_applied = false }, statusCode: status);

    private IResult Submit(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object
            || !envelope.TryGetProperty("claim", out var claimEl) || claimEl.ValueKind != JsonValueKind.Object)
            return Reject(400, "MALFORMED", "/claim", "the envelope carries no claim object");
        if (!envelope.TryGetProperty("proof", out var proof) || proof.ValueKind != JsonValueKind.Object)
            return Reject(400, "MALFORMED", "/proof", "the envelope carries no proof object");

        var canonical = _jcs.Canonicalize(claimEl);
        var digest = Convert.ToHexStringLower(SHA512.HashData(canonical));
        var profile = new SigningProfile(Str(proof, "algorithm") ?? "", Str(proof, "parameter_set") ?? "");
        bool verified;
        try
        {
            verified = _verifiers.Verify(canonical, Base64Url.DecodeFromChars(Str(proof, "signature")), Base64Url.DecodeFromChars(Str(proof, "public_key")), profile);
        }
        catch (UnsupportedProfileException ex)
        {
            return Reject(400, "UNSUPPORTED_PROFILE", "/proof/algorithm", ex.Message);
        }
        catch (FormatException)
        {
            return Reject(400, "MALFORMED", "/proof", "public_key and signature must be base64url");
        }
        if (!verified)
            return Reject(400, "BAD_SIGNATURE", "/proof/signature", "the proof does not verify over the claim's canonical bytes");

        var claim = JsonNode.Parse(claimEl.GetRawText())!.AsObject();
        var subject = (string?)claim["subject"];
        var operatorId = (string?)claim["operator_id"];
        var token = (string?)claim["client_idempotency_key"];
        if (string.IsNullOrEmpty(subject) || subject.Contains('.') || string.IsNullOrEmpty(operatorId) || operatorId.Contains('.'))
            return Reject(400, "MALFORMED", "/claim/subject", "subject and operator_id must be non-empty and hold no '.'");
        if (token is null || !ClientIdempotencyToken.IsValid(token))
            return Reject(400, "MALFORMED", "/claim/client_idempotency_key", "client_idempotency_key must be 64 lowercase hex characters");

        lock (_lock)
        {
            if (_claimIdByToken.TryGetValue(token, out var earlier))
            {
                var stored = _claims[earlier];
                return stored.Digest == digest
                    ? Accepted(stored, "accepted_replay")
                    : Reject(409, "TOKEN_REUSED", "/claim/client_idempotency_key", "the key was used for another claim");
            }

            var asset = AssetOf(subject);
            var extensions = claim["extensions"] as JsonObject;
            long? sequence = extensions?["sequence_number"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
            if (sequence is { } seq)
            {
                if (seq != asset.LastSequence + 1)
                    return Reject(409, "ORDINAL_CONFLICT", "/claim/extensions/sequence_number",
                        $"expected sequence_number {asset.LastSequence + 1}, got {seq}");
                if (seq > 1 && (string?)extensions!["previous_claim_id"] != asset.LastThreadClaimId)
                    return Reject(409, "CHAIN_BROKEN", "/claim/extensions/previous_claim_id",
                        $"previous_claim_id must be the stream's tip {asset.LastThreadClaimId}");
            }

            var claimId = ClaimIds.Compose(subject, operatorId, asset.ClaimIds.Count + 1);
            var record = new StoredClaim(claimId, subject, System.Text.Encoding.UTF8.GetString(canonical), digest, claim);
            _claims[claimId] = record;
            _claimIdByToken[token] = claimId;
            asset.ClaimIds.Add(claimId);
            if (sequence is { } accepted)
            {
                asset.LastSequence = accepted;
                asset.LastThreadClaimId = claimId;
            }
            return Accepted(record, "accepted");
        }
    }

    private static IResult Accepted(StoredClaim claim, string status) => Results.Json(new
    {
        status,
        claim_id = claim.ClaimId,
        claim_digest = claim.Digest,
        subject = claim.Subject,
        server_received_time = DateTime.UtcNow,
    });

    private List<object> ActiveGrants(string granteeFingerprint, int limit)
    {
        lock (_lock)
        {
            var revoked = _claims.Values
                .Where(c => (string?)c.Claim["claim_type"] == "delegation_revoke")
                .Select(c => (string?)c.Claim["revokes_grant_claim_id"])
                .ToHashSet();
            var now = DateTime.UtcNow;
            return _claims.Values
                .Where(c => (string?)c.Claim["claim_type"] == "delegation_grant" && !revoked.Contains(c.ClaimId))
                .Select(c => (Claim: c, Grant: c.Claim["grant"]!.AsObject()))
                .Where(g => (string?)g.Grant["grantee_key_fingerprint"] == granteeFingerprint
                    && (g.Grant["expires_at"] is null || DateTime.Parse((string)g.Grant["expires_at"]!).ToUniversalTime() > now))
                .OrderBy(g => g.Claim.ClaimId, StringComparer.Ordinal)
                .Take(limit)
                .Select(g => (object)new
                {
                    grantClaimId = g.Claim.ClaimId,
                    kind = (string?)g.Grant["kind"],
                    issuerStreamGenesisId = _assets[g.Claim.Subject].ClaimIds[0],
                    operations = g.Grant["operations"]!.AsArray().Select(o => new
                    {
                        op = (string?)o!["op"],
                        roles = o["roles"]?.AsArray().Select(r => (string?)r).ToList(),
                        registryTypes = o["registry_types"]?.AsArray().Select(r => (string?)r).ToList(),
                    }).ToList(),
                })
                .ToList();
        }
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
