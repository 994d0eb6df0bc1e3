/*
 * Builds outbound relay-hub acknowledgement frames and parses inbound marker and ack-result frames
 * from JSON. Both parsers go through shared private readers: TypeOf gates on the "type" string,
 * TryChannel pulls the nested channel object, Str treats empty strings as absent, and TryInt64
 * accepts only JSON numbers that fit a long. On malformed input the parsers return false with a
 * null out value rather than throwing.
 */
using System;
using System.Text.Json;

namespace Catalog.ModuleIpc;

/// <summary>
/// WS relay-hub frame helpers, per contracts/protocol.md §9.1 (the D∩M add).
/// The relay-hub connection is operator-adjacent: its frames ride the same
/// module-ipc WS, but they are NOT cross-module request/response RPCs
/// (the downstream holds <c>requests=[]</c> / <c>responds=[]</c>). The hub
/// identifies as the <see cref="RelayHubPolicy.Operator"/> pseudo-identity;
/// applications layer <c>channel-ops</c> (which must include that identity)
/// on top of the base contract already sent.
/// </summary>
public static class RelayHubFrames
{
    /// <summary>
    /// The parsers compare each frame's "type" string against these values.
    /// </summary>
    public const string Marker       = "relay-marker";
    public const string Ack          = "relay-ack";
    public const string AckMarker    = "relay-ack-marker";
    public const string AckResult    = "relay-ack-result";
    public const string Error        = "relay-error";

    /// <summary>
    /// The "N" format yields 32 hex digits with no hyphens.
    /// </summary>
    public static string NewRequestId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The sequence number goes out under the "position" name; serialized property names follow the
    /// anonymous object's member names.
    /// </summary>
    public static object AckEnvelope(string requestId, string operatorId, string channelId, long seq)
        => new
        {
            type      = Ack,
            requestId,
            channel   = new { operatorId, channelId },
            position  = seq,
        };

    public static object AckBoundaryMarker(string requestId, string operatorId, string channelId, long markerNo)
        => new
        {
            type      = AckMarker,
            requestId,
            channel   = new { operatorId, channelId },
            markerNo,
        };

    /// <summary>Parse an inbound volunteer marker frame; returns false on a
    /// malformed frame (DR-UP-9 reject).</summary>
    public static bool TryReadMarker(JsonElement frame, out RelayHubMarker? marker)
    {
        marker = null;
        // TypeOf yields null for a non-object frame, so it is rejected here; calling
        // TryGetProperty on a non-object element would throw.
        if (TypeOf(frame) != Marker) return false;
        if (!TryChannel(frame, out var op, out var ch)) return false;
        // markerNo is required, while fromSeq and toSeq below default to 0 and tenant defaults to
        // an empty string when absent.
        if (!TryInt64(frame, "markerNo", out var markerNo)) return false;
        if (!frame.TryGetProperty("marker", out var payload)
            || payload.ValueKind != JsonValueKind.Object)
            return false;

        // Clone detaches the payload from its JsonDocument, so the marker stays usable after that
        // document is disposed.
        marker = new RelayHubMarker(
            Tenant:     Str(frame, "tenant") ?? "",
            ChannelId:  ch,
            OperatorId: op,
            MarkerNo:   markerNo,
            FromSeq:    TryInt64(frame, "fromSeq", out var from) ? from : 0,
            ToSeq:      TryInt64(frame, "toSeq", out var to) ? to : 0,
            DeclaredAt: Str(frame, "declaredAt"),
            Marker:     payload.Clone());
        return true;
    }

    /// <summary>Parse a hub ack result (ok or rejected).</summary>
    public static bool TryReadAckResult(JsonElement frame, out RelayHubAckResult? result)
    {
        result = null;
        if (TypeOf(frame) != AckResult) return false;
        // ok must be a JSON boolean; a string "true" or the number 1 makes the frame unparseable.
        if (!frame.TryGetProperty("ok", out var okEl)
            || (okEl.ValueKind != JsonValueKind.True && okEl.ValueKind != JsonValueKind.False))
            return false;

        string? op = null, ch = null;
        // Unlike markers, the channel is optional here; when it is missing or has no channelId,
        // both fields stay null.
        if (TryChannel(frame, out var o, out var c)) { op = o; ch = c; }

        result = new RelayHubAckResult(
            RequestId: Str(frame, "requestId"),
            Kind:      Str(frame, "kind") ?? "",
            OperatorId: op,
            ChannelId:  ch,
            Position:  TryInt64(frame, "position", out var pos) ? pos : null,
            Ok:        okEl.ValueKind == JsonValueKind.True,
            Reason:    Str(frame, "reason"));
        return true;
    }

    private static string? TypeOf(JsonElement frame)
        => frame.ValueKind == JsonValueKind.Object ? Str(frame, "type") : null;

    /// <summary>
    /// A missing property, a non-string value, or "" all read as null.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is { Length: > 0 } s ? s : null
            : null;

    private static bool TryInt64(JsonElement obj, string name, out long value)
    {
        value = 0;
        // TryGetInt64 fails for values such as 1.5 or numbers beyond the long range, so those
        // count as absent.
        return obj.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out value);
    }

    private static bool TryChannel(JsonElement frame, out string operatorId, out string channelId)
    {
        operatorId = "";
        channelId = "";
        if (!frame.TryGetProperty("channel", out var ch) || ch.ValueKind != JsonValueKind.Object)
            return false;
        var chId = Str(ch, "channelId");
        if (chId is null) return false;
        channelId = chId;
        // Only channelId is mandatory; a missing operatorId becomes an empty string.
        operatorId = Str(ch, "operatorId") ?? "";
        return true;
    }
}
