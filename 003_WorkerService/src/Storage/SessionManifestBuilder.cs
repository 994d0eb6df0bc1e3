using System.Globalization;
using System.Text;
using System.Text.Json;

namespace WorkerService.Storage;

/// <summary>
/// Builds the session manifest JSON: an inventory of a recorded session's
/// sources and chunks, together with the per-file digests.
///
/// Every per-leaf digest is nested inside its own chunk object. Digests whose
/// chunk id matches no chunk go to a separate <c>orphanDigests</c> array.
///
/// Pure serialization, with no database access. Timestamps are written as UTC
/// and every JSON property name is a camelCase literal. Sources, chunks and
/// leaves are sorted here, so the manifest is byte-stable whatever order the
/// caller enumerates them in.
/// </summary>
public static class SessionManifestBuilder
{
    /// <summary>Stable schema identifier embedded in every manifest.</summary>
    public const string SchemaId = "work.session-manifest/1";

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented        = true,
    };

    /// <summary>
    /// Serializes <paramref name="input"/> to the manifest JSON document.
    /// Throws <see cref="ArgumentNullException"/> for a null input.
    ///
    /// <para>
    /// The <c>sources</c>, <c>chunks</c> and <c>orphanDigests</c> arrays are
    /// always written, even when their input is empty. Optional values
    /// (taskRef, endedAt, width, …) are written as null when absent.
    /// </para>
    /// </summary>
    public static string BuildJson(Input input)
    {
        // Only the record itself is checked. Sources, Chunks and Leaves must also be non-null,
        // because they are enumerated below without a check.
        ArgumentNullException.ThrowIfNull(input);

        // Group leaves by recorder chunk id; sort each group by variant so
        // the per-chunk digest output is deterministic.
        var leavesByChunkId = input.Leaves
            .GroupBy(l => l.RecorderChunkId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(l => l.Variant, StringComparer.Ordinal).ToList());

        // Chunk-id set of known chunks, used to derive the orphan-digest pool
        // (digests whose recorder chunk id matches no input.Chunks entry).
        var knownChunkIds = input.Chunks.Select(c => c.ChunkId).ToHashSet();

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, WriterOptions))
        {
            w.WriteStartObject();

            w.WriteString("schema",            SchemaId);
            w.WriteString("workspaceId",       input.WorkspaceId);
            w.WriteString("streamAssetId",     input.StreamAssetId);
            // Absent optional values are written as explicit nulls, so every key is always
            // present.
            if (input.TaskRef is null) w.WriteNull("taskRef");
            else                       w.WriteString("taskRef",  input.TaskRef);
            w.WriteString("deviceId",          input.DeviceId);
            w.WriteNumber("recorderSessionId", input.RecorderSessionId);
            if (input.Description is null) w.WriteNull("description");
            else                           w.WriteString("description", input.Description);
            WriteTimestamp(w, "startedAt", input.StartedAt);
            WriteTimestamp(w, "endedAt",   input.EndedAt);
            if (input.TotalDurationSeconds.HasValue) w.WriteNumber("totalDurationSeconds", input.TotalDurationSeconds.Value);
            else                                      w.WriteNull("totalDurationSeconds");
            WriteTimestamp(w, "generatedAt",   input.GeneratedAt);

            w.WriteStartArray("sources");
            // Sources are sorted by Id only, so equal Ids keep their input order.
            foreach (var s in input.Sources.OrderBy(s => s.Id))
            {
                w.WriteStartObject();
                w.WriteNumber("id",            s.Id);
                w.WriteString("sourceType",    s.SourceType);
                w.WriteString("sourceName",    s.SourceName);
                w.WriteNumber("offsetSeconds", s.OffsetSeconds);
                w.WriteBoolean("isPrimary",    s.IsPrimary);
                w.WriteBoolean("isOverlay",    s.IsOverlay);
                if (s.Width.HasValue)  w.WriteNumber("width",  s.Width.Value);  else w.WriteNull("width");
                if (s.Height.HasValue) w.WriteNumber("height", s.Height.Value); else w.WriteNull("height");
                if (s.DeviceName is null) w.WriteNull("deviceName");
                else                      w.WriteString("deviceName", s.DeviceName);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("chunks");
            // ChunkId breaks ties on equal sequences. If two chunks share a ChunkId, both get the
            // same nested digests.
            foreach (var c in input.Chunks.OrderBy(c => c.Sequence).ThenBy(c => c.ChunkId))
            {
                w.WriteStartObject();
                w.WriteNumber("chunkId",            c.ChunkId);
                w.WriteNumber("sequence",           c.Sequence);
                w.WriteNumber("sourceRecordingId",  c.SourceRecordingId);
                WriteTimestamp(w, "recordedAt", c.RecordedAt);
                if (c.DurationSeconds.HasValue) w.WriteNumber("durationSeconds", c.DurationSeconds.Value);
                else                            w.WriteNull("durationSeconds");

                // Digests nested inside this chunk's object.
                w.WriteStartArray("digests");
                if (leavesByChunkId.TryGetValue(c.ChunkId, out var leavesForChunk))
                {
                    foreach (var leaf in leavesForChunk)
                        WriteDigest(w, leaf, includeChunkId: false);
                }
                w.WriteEndArray();

                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("orphanDigests");
            // Orphans are sorted by chunk id and then variant, so their order does not depend on
            // input order.
            foreach (var leaf in input.Leaves
                .Where(l => !knownChunkIds.Contains(l.RecorderChunkId))
                .OrderBy(l => l.RecorderChunkId)
                .ThenBy(l => l.Variant, StringComparer.Ordinal))
            {
                WriteDigest(w, leaf, includeChunkId: true);
            }
            w.WriteEndArray();

            // A leaf counts as anchored when it carries a claim id;
            // fullyAnchored needs at least one leaf and all of them anchored.
            int leafCount = input.Leaves.Count;
            // This count includes orphan digests, not just those nested under chunks. It must use
            // the same test as the anchored flag in WriteDigest, or the totals will disagree with
            // the per-digest flags.
            int anchoredLeafCount = input.Leaves.Count(l => !string.IsNullOrEmpty(l.AnchorClaimId));
            w.WriteStartObject("anchoring");
            w.WriteNumber("leafCount", leafCount);
            w.WriteNumber("anchoredLeafCount", anchoredLeafCount);
            // With no leaves this is false rather than true. Example: 3 of 3 anchored gives true,
            // 2 of 3 gives false.
            w.WriteBoolean("fullyAnchored", leafCount > 0 && anchoredLeafCount == leafCount);
            w.WriteEndObject();

            w.WriteEndObject();
        }

        // The inner using block must end before this line. Disposing the writer flushes its
        // buffered output into ms, so reading the array any earlier could return truncated JSON.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteDigest(Utf8JsonWriter w, LeafDigest leaf, bool includeChunkId)
    {
        w.WriteStartObject();
        // Only orphan digests need their chunk id written. Nested digests take it from the
        // enclosing chunk object.
        if (includeChunkId)
            w.WriteNumber("chunkId", leaf.RecorderChunkId);
        w.WriteString("variant", leaf.Variant);
        w.WriteString("sha512",  leaf.Sha512Hex);
        w.WriteNumber("bytes",   leaf.FileBytes);
        bool anchored = !string.IsNullOrEmpty(leaf.AnchorClaimId);
        w.WriteBoolean("anchored", anchored);
        if (anchored)
        {
            // anchorSequence is omitted when unknown.
            w.WriteString("anchorClaimId", leaf.AnchorClaimId);
            // A sequence is written only when the leaf is anchored. A sequence on an unanchored
            // leaf is dropped.
            if (leaf.AnchorSequence.HasValue)
                w.WriteNumber("anchorSequence", leaf.AnchorSequence.Value);
        }
        w.WriteEndObject();
    }

    private static void WriteTimestamp(Utf8JsonWriter w, string name, DateTime? value)
    {
        if (!value.HasValue) { w.WriteNull(name); return; }
        w.WriteString(name, FormatUtc(value.Value));
    }

    /// <summary>
    /// Force-converts any <see cref="DateTime"/> flavor (Utc / Local /
    /// Unspecified) to UTC and formats as <c>yyyy-MM-ddTHH:mm:ss'Z'</c>.
    /// Unspecified values are taken as UTC without any offset adjustment.
    /// </summary>
    public static string FormatUtc(DateTime value)
    {
        // Local values are shifted using the host's time zone, so they depend on the machine that
        // builds the manifest.
        var asUtc = value.Kind switch
        {
            DateTimeKind.Utc   => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _                  => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        // InvariantCulture keeps ':' and the calendar fixed whatever the host culture. The format
        // drops fractional seconds, so 14:30:05.9 prints as 14:30:05Z.
        return asUtc.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    // ─── input model ─────────────────────────────────────────────────────────

    /// <summary>Top-level manifest inputs.</summary>
    public sealed record Input(
        string WorkspaceId,
        string StreamAssetId,
        string? TaskRef,
        string DeviceId,
        int    RecorderSessionId,
        string? Description,
        DateTime StartedAt,    // UTC
        DateTime? EndedAt,     // UTC
        int?    TotalDurationSeconds,
        DateTime GeneratedAt,  // UTC
        IReadOnlyList<SourceEntry> Sources,
        IReadOnlyList<ChunkEntry>  Chunks,
        IReadOnlyList<LeafDigest>  Leaves);

    /// <summary>One row of the manifest's <c>sources</c> array.</summary>
    public sealed record SourceEntry(
        int     Id,
        string  SourceType,
        string  SourceName,
        double  OffsetSeconds,
        bool    IsPrimary,
        bool    IsOverlay,
        int?    Width,
        int?    Height,
        string? DeviceName);

    /// <summary>One row of the manifest's <c>chunks</c> array. Carries no digests — those attach separately by recorder chunk id.</summary>
    public sealed record ChunkEntry(
        int     ChunkId,
        int     Sequence,
        int     SourceRecordingId,
        DateTime RecordedAt,   // UTC
        double? DurationSeconds);

    /// <summary>
    /// One attestation leaf: a file digest attached to a recorder chunk.
    /// <paramref name="AnchorClaimId"/> and <paramref name="AnchorSequence"/>
    /// are nullable to express the "not yet anchored" state; a null or empty
    /// claim id marks the leaf as not anchored.
    /// </summary>
    public sealed record LeafDigest(
        int    RecorderChunkId,
        string Variant,
        string Sha512Hex,
        long   FileBytes,
        string? AnchorClaimId,
        long?   AnchorSequence);
}
