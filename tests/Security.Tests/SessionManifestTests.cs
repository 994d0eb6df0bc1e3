/*
 * Checks SessionManifestBuilder, which is imported statically, so Input, BuildJson, FormatUtc and
 * the entry records are used bare. The same manifest data is built in two input orders and the
 * JSON must match exactly, so the builder does its own sorting. Leaves are nested under their
 * chunk, a leaf for an unknown chunk is kept as an orphan, and the anchoring totals count the
 * leaves that carry a claim id.
 */
using System.Text.Json;
using static WorkerService.Storage.SessionManifestBuilder;

namespace Security.Tests;

public class SessionManifestTests
{
    private static readonly DateTime Start = new(2026, 1, 27, 7, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Chunk 10 gets two leaves and chunk 11 gets none. The leaf for chunk 99 has no matching
    /// chunk, and only the two chunk-10 leaves carry a claim id.
    /// </summary>
    private static Input Manifest(bool reversed)
    {
        IEnumerable<T> Order<T>(params T[] items) => reversed ? items.Reverse() : items;
        return new Input("ws", "stream1", null, "device1", 42, "demo", Start, Start.AddMinutes(10), 600, Start.AddHours(1),
            Order(new SourceEntry(1, "video", "screen", 0, true, false, 1920, 1080, null),
                  new SourceEntry(2, "audio", "mic", 0.5, false, false, null, null, "USB mic")).ToList(),
            Order(new ChunkEntry(10, 0, 1, Start, 30), new ChunkEntry(11, 1, 1, Start.AddSeconds(30), null)).ToList(),
            Order(new LeafDigest(10, "withaudio", "bb", 2, "s.op.2", 1),
                  new LeafDigest(10, "merged", "aa", 1, "s.op.2", null),
                  new LeafDigest(99, "merged", "cc", 3, null, 5)).ToList());
    }

    [Fact]
    public void Manifest_nests_digests_keeps_orphans_and_totals_anchoring()
    {
        var json = BuildJson(Manifest(reversed: false));
        var m = JsonDocument.Parse(json).RootElement;

        Assert.Equal((SchemaId, JsonValueKind.Null, "2026-01-27T07:10:00Z"),
            (m.GetProperty("schema").GetString(), m.GetProperty("taskRef").ValueKind, m.GetProperty("endedAt").GetString()));
        Assert.Equal([1, 2], m.GetProperty("sources").EnumerateArray().Select(s => s.GetProperty("id").GetInt32()));
        Assert.Equal(JsonValueKind.Null, m.GetProperty("sources")[1].GetProperty("width").ValueKind);
        var chunk = m.GetProperty("chunks")[0];
        // Digests come out sorted by variant, "merged" before "withaudio", whatever the input
        // order.
        Assert.Equal(["merged", "withaudio"], chunk.GetProperty("digests").EnumerateArray().Select(d => d.GetProperty("variant").GetString()));
        // A leaf with no anchor sequence leaves the field out rather than writing null.
        Assert.False(chunk.GetProperty("digests")[0].TryGetProperty("anchorSequence", out _));
        Assert.Equal(1, chunk.GetProperty("digests")[1].GetProperty("anchorSequence").GetInt64());
        Assert.Empty(m.GetProperty("chunks")[1].GetProperty("digests").EnumerateArray());
        var orphan = Assert.Single(m.GetProperty("orphanDigests").EnumerateArray());
        Assert.Equal((99, false), (orphan.GetProperty("chunkId").GetInt32(), orphan.GetProperty("anchored").GetBoolean()));
        // The orphan has a sequence of 5 but no claim id, so it counts as unanchored and the field
        // is left out.
        Assert.False(orphan.TryGetProperty("anchorSequence", out _));
        var anchoring = m.GetProperty("anchoring");
        // Three leaves, two of them with a claim id, so the manifest is not fully anchored.
        Assert.Equal((3, 2, false), (anchoring.GetProperty("leafCount").GetInt32(), anchoring.GetProperty("anchoredLeafCount").GetInt32(),
            anchoring.GetProperty("fullyAnchored").GetBoolean()));

        Assert.Equal(json, BuildJson(Manifest(reversed: true)));
        // No leaves at all also counts as not fully anchored.
        Assert.False(JsonDocument.Parse(BuildJson(Manifest(false) with { Leaves = [] })).RootElement.GetProperty("anchoring").GetProperty("fullyAnchored").GetBoolean());
    }

    [Fact]
    public void FormatUtc_handles_each_kind()
    {
        // 900 ms is cut off, not rounded up.
        Assert.Equal("2026-01-27T07:00:05Z", FormatUtc(new DateTime(2026, 1, 27, 7, 0, 5, 900, DateTimeKind.Utc)));
        // An Unspecified kind is written as if it were already UTC.
        Assert.Equal("2026-01-27T07:00:05Z", FormatUtc(new DateTime(2026, 1, 27, 7, 0, 5, DateTimeKind.Unspecified)));
        var local = new DateTime(2026, 1, 27, 7, 0, 5, DateTimeKind.Local);
        // A Local kind is converted to UTC first.
        Assert.Equal(local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'"), FormatUtc(local));
    }
}
