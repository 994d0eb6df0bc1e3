/*
 * Turns canonical claim bytes into a WorkClaimSignature, a public key paired with a signature, by
 * one of two routes chosen per call. The factory checks the configured seed-file path: if it is
 * non-empty, it returns one cached seed signer that signs locally; otherwise it builds a new hub
 * signer tied to the acting identity's machine fingerprint. The hub signer sends the bytes and
 * their SHA-512 digest to the "cpr" peer in "sign-blob" mode. It then decodes and checks the
 * base64 key and signature from the reply. WorkCprException pairs a reason code with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using Catalog.RegistryClaimClient;
using WorkerService.Hub;
using WorkerService.Stack;

namespace WorkerService.Anchor;

/// <summary>
/// Work keeps no private key. Its org-claim signing is delegated to CPR's
/// <c>sign-blob</c> through the hub, unless a dev seed file is configured.
/// </summary>
public sealed class WorkClaimSignerFactory : IWorkClaimSignerFactory
{
    private readonly IWorkHubClient _hub;
    private readonly ConfiguredWorkIdentityProvider _configured;
    private readonly CatalogLogger _log;
    /// <summary>
    /// Guards _seedPath and _seedSigner together, so concurrent Create calls never see a signer
    /// loaded from one path recorded under another.
    /// </summary>
    private readonly object _gate = new();
    private string? _seedPath;
    private IWorkClaimSigner? _seedSigner;

    public WorkClaimSignerFactory(
        IWorkHubClient hub, ConfiguredWorkIdentityProvider configured, CatalogLogger log)
    {
        _hub = hub;
        _configured = configured;
        _log = log;
    }

    public IWorkClaimSigner Create(WorkActingIdentity acting)
    {
        // A configured Registry:SigningKeySeedFile wins over the hub and
        // signs offline with the literal seed; without it, signing goes
        // through the hub.
        string? seedPath = _configured?.SigningKeySeedFile;
        if (seedPath is { Length: > 0 })
        {
            lock (_gate)
            {
                // The cache is keyed on the exact path string. For example, if the path changes
                // from "a.json" to "b.json", the next call loads from b.json and logs the warning
                // again. The same path, even after its file is edited, keeps the old signer.
                if (_seedSigner is null
                    || !string.Equals(_seedPath, seedPath, StringComparison.Ordinal))
                {
                    // If Load throws, the old signer and path stay in place and the exception
                    // reaches the caller.
                    _seedSigner = SeedWorkClaimSigner.Load(seedPath);
                    _seedPath = seedPath;
                    _log.Warn(
                        $"anchor: signing with the DEV SEED FILE '{seedPath}' — the machine vault is not being used.");
                }

                return _seedSigner;
            }
        }

        // No caching on this route, so each call gets a signer bound to the fingerprint of that
        // call's acting identity.
        return new HubWorkClaimSigner(_hub, acting.MachineFingerprint);
    }
}

/// <summary>
/// Signs by delegating to CPR's <c>sign-blob</c>.
/// <para>
/// The blob goes inside the request (<c>blob</c> = base64 of the canonical
/// bytes), together with THIS machine's fingerprint.
/// </para>
/// </summary>
public sealed class HubWorkClaimSigner : IWorkClaimSigner
{
    private const string PeerServiceId = "cpr";
    private const string Mode = "sign-blob";

    private readonly IWorkHubClient _hub;
    private readonly string _fingerprint;

    public HubWorkClaimSigner(IWorkHubClient hub, string fingerprint)
    {
        _hub = hub;
        _fingerprint = fingerprint;
    }

    public async Task<WorkClaimSignature> SignAsync(
        byte[] canonicalBytes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(canonicalBytes);
        // The fingerprint is checked when SignAsync runs, not in the constructor. A bad value
        // therefore fails before any hub traffic but only once signing is tried.
        if (_fingerprint.Length != 128)
        {
            throw new ArgumentException(
                $"machine fingerprint must be 128 hex characters (got {_fingerprint.Length}).",
                "fingerprint");
        }

        string blobDigest = Convert.ToBase64String(SHA512.HashData(canonicalBytes));

        // The canonical bytes ride base64-encoded in `blob`; the envelope
        // carries their SHA-512 digest.
        var extra = new Dictionary<string, object?>
        {
            ["fingerprint"] = _fingerprint,
            ["blob"] = Convert.ToBase64String(canonicalBytes),
        };

        // The hub supplies the request id and timestamp to the builder lambda. The digest computed
        // above goes into the canonical envelope, while the raw bytes travel only in the extra
        // fields.
        JsonElement response = await _hub.SendAndAwaitAsync(
            PeerServiceId, Mode,
            (requestId, requestedAt) => CrossModuleCanonical.BuildSignBlob(
                PeerServiceId, requestId, "work", requestedAt,
                _fingerprint, blobDigest, ""),
            extra, ct).ConfigureAwait(false);

        byte[] spki = RequiredBase64(response, "publicKey");
        byte[] sig = RequiredBase64(response, "signature");
        // Only the key length is checked. The signature is accepted at whatever non-zero length
        // the peer returns.
        if (spki.Length != 1984)
        {
            throw new WorkHubException(
                "malformed-response",
                $"sign-blob returned a {spki.Length}-byte public key " +
                $"(expected {1984}).");
        }

        return new WorkClaimSignature(spki, sig);
    }

    private static byte[] RequiredBase64(JsonElement response, string field)
    {
        // A missing field, a non-string value and an empty string all produce the same
        // malformed-response error.
        if (!response.TryGetProperty(field, out JsonElement el)
            || el.ValueKind != JsonValueKind.String
            || el.GetString() is not { Length: > 0 } b64)
        {
            throw new WorkHubException(
                "malformed-response",
                $"sign-blob approved response missing required field '{field}'.");
        }

        try
        {
            // Decoding errors are rethrown as WorkHubException, so callers handle one exception
            // type for every kind of bad reply.
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            throw new WorkHubException(
                "malformed-response",
                $"sign-blob response field '{field}' is not valid base64.");
        }
    }
}

/// <summary>
/// DEV fallback: signs with a hybrid pair from a Catalog signing-seed file
/// (<c>Registry:SigningKeySeedFile</c>), offline.
/// </summary>
public sealed class SeedWorkClaimSigner : IWorkClaimSigner
{
    private readonly HybridSeedClaimSigner _inner;

    public SeedWorkClaimSigner(byte[] combinedPublicKey, byte[] combinedSeed)
    {
        _inner = new HybridSeedClaimSigner(combinedPublicKey, combinedSeed);
    }

    /// <summary>
    /// Signing runs synchronously on the caller's thread, and the result is wrapped in an
    /// already-completed task.
    /// </summary>
    public Task<WorkClaimSignature> SignAsync(byte[] canonicalBytes, CancellationToken ct = default)
    {
        byte[] sig = _inner.Sign(canonicalBytes);
        return Task.FromResult(new WorkClaimSignature(_inner.CombinedPublicKey, sig));
    }

    /// <summary>
    /// Read the Catalog signing-seed file:
    /// <c>{ "publicKey": "&lt;b64&gt;", "seed": "&lt;b64&gt;" }</c>.
    /// </summary>
    public static SeedWorkClaimSigner Load(string path)
    {
        SeedFile? file;
        try
        {
            // A file containing the JSON literal null deserializes to null. The null check that
            // follows covers that case as well as missing properties.
            file = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"signing seed file '{path}' could not be read: {ex.Message}", ex);
        }

        if (file?.PublicKey is null || file.Seed is null)
            throw new InvalidOperationException(
                $"signing seed file '{path}' needs 'publicKey' and 'seed'.");

        // Both fields must be present, but their contents are decoded only here, so invalid base64
        // surfaces as a FormatException rather than the InvalidOperationException used above.
        return new SeedWorkClaimSigner(
            Convert.FromBase64String(file.PublicKey), Convert.FromBase64String(file.Seed));
    }

    private sealed class SeedFile
    {
        [JsonPropertyName("publicKey")]
        public string? PublicKey { get; set; }

        [JsonPropertyName("seed")]
        public string? Seed { get; set; }
    }
}

/// <summary>Failure signing work's own org claim.</summary>
public sealed class WorkCprException : Exception
{
    /// <summary>
    /// A short code kept apart from the human-readable message, so callers can branch on it without
    /// parsing text.
    /// </summary>
    public string Reason { get; }

    public WorkCprException(string reason, string message) : base(message)
    {
        Reason = reason;
    }
}
