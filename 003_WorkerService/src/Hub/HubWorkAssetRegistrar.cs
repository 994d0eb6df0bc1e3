using System.Security.Cryptography;
using System.Text.Json;

using Catalog.CanonicalJson;
using Catalog.ModuleIpc;

using WorkerService;

namespace WorkerService.Hub;

/// <summary>
/// The hub-backed <see cref="IWorkAssetRegistrar"/>: sends an outbound <c>register-asset</c> through
/// the hub channel to <c>cpr</c> and returns the claim id it approves.
///
/// The call is keyed on <paramref name="idempotencyToken"/>.
/// </summary>
public sealed class HubWorkAssetRegistrar : IWorkAssetRegistrar
{
    private const string PeerServiceId = "cpr";
    private const string Mode          = "register-asset";

    /// <summary>
    /// The role stamped onto every file of a claim's <c>files</c> array.
    /// </summary>
    public const string CprFileRole = "master";

    private readonly IWorkHubClient _hub;
    private readonly ICanonicalJsonSerializer _canonical;

    /// <summary>
    /// Injectable for tests; production wires <see cref="WorkHubClient"/>. <paramref name="canonical"/>
    /// is the JCS serializer whose bytes for the <c>files</c> array the SHA512 digest is taken over.
    /// </summary>
    public HubWorkAssetRegistrar(IWorkHubClient hub, ICanonicalJsonSerializer canonical)
    {
        _hub = hub;
        _canonical = canonical;
    }

    /// <inheritdoc />
    public async Task<string> RegisterAsync(
        string assetId, byte[] descriptorBytes, string mimeType, string idempotencyToken,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(assetId);
        ArgumentNullException.ThrowIfNull(descriptorBytes);

        // The digest below is taken over this exact element, and the same element is sent as
        // 'files', so the digest matches the sent array only because both use one instance.
        JsonElement filesArray = ToCprFilesElement(descriptorBytes, mimeType);
        // SHA512 over the canonical JSON of the 'files' array, base64-encoded.
        byte[] filesCanonical = _canonical.Canonicalize(filesArray);
        // SHA-512 yields 64 bytes, so this is an 88-character base64 string.
        string filesDigest = Convert.ToBase64String(SHA512.HashData(filesCanonical));

        Dictionary<string, object> extra = new()
        {
            ["assetId"]          = assetId,
            ["files"]            = filesArray,
            ["idempotencyToken"] = idempotencyToken,
        };

        // The registration carries only the files digest in its canonical form, while the full
        // array travels in the extra fields.
        JsonElement result = await _hub.SendAndAwaitAsync(
            PeerServiceId, Mode,
            (requestId, requestedAt) => CrossModuleCanonical.BuildRegisterAsset(
                PeerServiceId, requestId, WorkHubClient.LocalServiceId, requestedAt,
                assetId, filesDigest, idempotencyToken, ""),
            extra,
            ct).ConfigureAwait(false);

        // A missing, non-string or empty claimId is treated as a malformed approval.
        if (!result.TryGetProperty("claimId", out JsonElement cid) || cid.ValueKind != JsonValueKind.String
            || cid.GetString() is not { Length: > 0 } claimId)
        {
            throw new WorkHubException("malformed-response",
                $"register-asset approved '{assetId}' without a 'claimId'.");
        }
        return claimId;
    }

    /// <summary>
    /// Hydrates <paramref name="fileBytes"/> + its wire <paramref name="mimeType"/> into the
    /// <c>files</c> shape — lowercase-hex SHA512, byte length, and a fresh per-claim <c>file_uuid</c> —
    /// returned as a <see cref="JsonElement"/>.
    /// </summary>
    internal static JsonElement ToCprFilesElement(byte[] fileBytes, string mimeType)
    {
        // One claim per register-asset call: a single file, role=master.
        Dictionary<string, object>[] files =
        [
            new()
            {
                // A new GUID on every call means two calls with the same bytes yield different
                // arrays and different files digests.
                ["file_uuid"] = Guid.NewGuid().ToString("D"),
                ["role"]      = CprFileRole,
                ["mime_type"] = mimeType,
                ["sha512"]    = Convert.ToHexStringLower(SHA512.HashData(fileBytes)),
                ["bytes"]     = (long)fileBytes.Length,
            },
        ];

        // A round-trip through JsonDocument to materialize a standalone JsonElement.
        using JsonDocument doc = JsonDocument.Parse(JsonSerializer.Serialize(files));
        // Clone is needed because the element would otherwise point into the document disposed
        // when this method returns.
        return doc.RootElement.Clone();
    }
}
