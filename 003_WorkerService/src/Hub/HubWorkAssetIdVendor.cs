using System.Text.Json;
using System.Text.RegularExpressions;

using Catalog.ModuleIpc;

namespace WorkerService.Hub;

/// <summary>
/// The hub-backed <see cref="IWorkAssetIdVendor"/>: sends an outbound <c>acquire-asset-id</c> through
/// the hub channel to <c>cpr</c> and returns the vended assetIds. The call is keyed on
/// <paramref name="idempotencyToken"/>.
///
/// Exceptions from the hub client pass through uncaught (no fallback).
/// </summary>
public sealed partial class HubWorkAssetIdVendor : IWorkAssetIdVendor
{
    /// <summary>
    /// The peer this vendor talks to; the same id is passed both as the hub target and inside the
    /// canonical payload, so the two must stay equal.
    /// </summary>
    private const string PeerServiceId = "cpr";
    private const string Mode          = "acquire-asset-id";

    private readonly IWorkHubClient _hub;

    /// <summary>Injectable for tests; production wires <see cref="WorkHubClient"/>.</summary>
    public HubWorkAssetIdVendor(IWorkHubClient hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Token rule: 16 to 64 characters, each a letter, digit, underscore or hyphen; anything else
    /// is rejected before any hub call.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{16,64}$")]
    private static partial Regex TokenPattern();

    /// <inheritdoc />
    public async Task<VendedWorkAssetIds> AcquireAsync(
        int count, string idempotencyToken, string format = "shuffled",
        CancellationToken ct = default)
    {
        // Only "sequential"/"shuffled" are accepted — enforce here at the call boundary rather than
        // letting a bad value burn a round-trip into an opaque hub error.
        if (format != "sequential" && format != "shuffled")
        {
            throw new ArgumentException("format must be 'sequential' or 'shuffled' (CPR's gate).", nameof(format));
        }
        // Zero or negative counts are refused locally, so every request asks for at least one id.
        if (count < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, "count must be >= 1");
        }
        if (!TokenPattern().IsMatch(idempotencyToken))
        {
            throw new ArgumentException("idempotency token must be 16-64 chars of [A-Za-z0-9_-] (CPR's gate).", nameof(idempotencyToken));
        }

        // Plain-field copy of the request; it carries the same count, format, token and kind
        // values that are passed to the canonical builder below, so the two must be kept in step.
        Dictionary<string, object> extra = new()
        {
            ["count"]            = count,
            ["format"]           = format,
            ["idempotencyToken"] = idempotencyToken,
            ["kind"]             = "work",
        };

        // The builder runs inside the hub client with the request id and timestamp it assigns, so
        // the canonical bytes are produced per send rather than here.
        JsonElement result = await _hub.SendAndAwaitAsync(
            PeerServiceId, Mode,
            (requestId, requestedAt) => CrossModuleCanonical.BuildAcquireAssetId(
                PeerServiceId, requestId, WorkHubClient.LocalServiceId, requestedAt,
                count, format, idempotencyToken, "work"),
            extra,
            ct).ConfigureAwait(false);

        // A missing, non-string or empty operatorId all count as malformed; only a non-empty
        // string is accepted.
        string? operatorId = result.TryGetProperty("operatorId", out JsonElement o) && o.ValueKind == JsonValueKind.String
            ? o.GetString()
            : null;
        if (string.IsNullOrEmpty(operatorId))
        {
            throw new WorkHubException("malformed-response",
                "acquire-asset-id approved without an 'operatorId'.");
        }
        if (!result.TryGetProperty("assetIds", out JsonElement ids) || ids.ValueKind != JsonValueKind.Array)
        {
            throw new WorkHubException("malformed-response",
                "acquire-asset-id approved without an 'assetIds' array.");
        }
        List<string> vended = new(ids.GetArrayLength());
        // Every element must be a non-empty string; one bad element rejects the whole batch rather
        // than being skipped.
        foreach (JsonElement id in ids.EnumerateArray())
        {
            if (id.ValueKind != JsonValueKind.String || id.GetString() is not { Length: > 0 } s)
            {
                throw new WorkHubException("malformed-response",
                    "'assetIds' holds a non-id element.");
            }
            vended.Add(s);
        }
        // An empty array passes the shape checks above, so it is rejected separately; callers can
        // rely on at least one id.
        if (vended.Count == 0)
        {
            throw new WorkHubException("malformed-response",
                "acquire-asset-id returned zero ids.");
        }

        // operatorId is non-empty here because the check above throws otherwise.
        return new VendedWorkAssetIds(operatorId!, vended);
    }
}
