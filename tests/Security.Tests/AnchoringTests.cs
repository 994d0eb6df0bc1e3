/*
 * Runs the worker end to end through WorkerHost with a StandInServer and separate worker and
 * recorder PostgreSQL databases, from recorder output to leaves to chained, signed claims.
 * AnchorsFromStart runs twice, once with hub signing under a grant issued at the server and once
 * with a seed file and a configured grant id, and both runs must produce the same chain, leaf and
 * claim shapes. The leaf recorder tests emit recorder events on the bus directly and poll the
 * worker database with WorkerHost.Until.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Catalog.HybridCrypto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Events;
using Security.Stubs;
using WorkerService.Anchor;
using WorkerService.Data.Entities;

namespace Security.Tests;

/// <summary>The worker's main job from its own start: recorder output to leaves to signed anchors at CPR.</summary>
public class AnchoringTests
{
    /// <summary>
    /// The response holds the canonical claim as a JSON string, so it is parsed a second time to
    /// reach its fields.
    /// </summary>
    private static async Task<JsonElement> CprClaim(StandInServer standIns, string claimId)
    {
        var body = await new HttpClient().GetFromJsonAsync<JsonElement>($"{standIns.BaseUrl}/v1/claims/{claimId}");
        return JsonDocument.Parse(body.GetProperty("canonicalClaimJson").GetString()!).RootElement;
    }

    /// <summary>
    /// A pending recorder session is merged at the worker's start, its files become leaves, the tick
    /// anchors them, and a second batch chains to the first.
    /// </summary>
    private static async Task AnchorsFromStart(Dictionary<string, string?> signing, Func<StandInServer, string, Task<string>> expectedGrant)
    {
        await using var standIns = await StandInServer.StartAsync(0);
        using var workerDb = new TestDatabase();
        using var recorderDb = new TestDatabase();
        // The pending session is written and its recorder services disposed before the worker is
        // built, so the worker finds it only in the recorder database.
        await using (var recorder = Media.RecorderServices(recorderDb))
            await RecorderLibTests.PendingSession(recorder, Media.TempDir());
        // Resolved before the worker starts: the hub run issues a real grant at the server, while
        // the seed run returns the configured id.
        var grant = await expectedGrant(standIns, WorkerHost.MachineFingerprint);

        await using var worker = new WorkerHost(standIns, workerDb, recorderDb, signing);
        _ = worker.Services;
        // The video and audio merges may fall on either side of a tick, so the four leaves take one or two anchors.
        await WorkerHost.Until(() => worker.Scoped(db =>
            db.W012AnchorLeaves.Count() == 4 && db.W012AnchorLeaves.All(l => l.AnchorSequence != null)));

        var chain = worker.Scoped(db => db.W012AnchorChains.AsNoTracking().Single());
        var stream = worker.Scoped(db => db.W012WorkStreams.AsNoTracking().Single());
        var submissions = worker.Scoped(db => db.W012AnchorSubmissions.AsNoTracking().OrderBy(s => s.SequenceNumber).ToList());
        // The chain records the grant it ran under, and its genesis claim is the first submission.
        Assert.Equal((grant, submissions[0].ClaimId), (chain.GrantedBy, chain.GenesisClaimId));
        // The stream's registration claim id is expected to be its asset id followed by
        // ".cpr-standin.1".
        Assert.Equal($"{stream.AssetId}.cpr-standin.1", stream.RegistrationClaimId);
        // One leaf per variant that the pending session produced.
        Assert.Equal(["merged", "mergedspeedup", "withaudio", "withaudiospeedup"],
            worker.Scoped(db => db.W012AnchorLeaves.Select(l => l.Variant).OrderBy(v => v).ToList()));
        Assert.All(submissions, s => Assert.Equal("accepted", s.Status));
        // Whether the leaves took one anchor or two, the chain's last sequence and claim match the
        // last submission, and the operation counts add up to 4, one per leaf.
        Assert.Equal((chain.LastSequenceNumber, chain.LastClaimId, 4L),
            (submissions[^1].SequenceNumber, submissions[^1].ClaimId, submissions.Sum(s => s.OperationCount)));

        // The worker's own registry client reads the claim back, and its Merkle root and sequence
        // must match what the worker submitted.
        var anchored = await worker.Services.GetRequiredService<WorkRegistryClient>().GetAnchoredClaimAsync(chain.LastClaimId!);
        Assert.Equal((submissions[^1].MerkleRoot, chain.LastSequenceNumber), (anchored!.MerkleRoot, anchored.SequenceNumber));
        Assert.Equal(grant, (await CprClaim(standIns, chain.LastClaimId!)).GetProperty("extensions").GetProperty("granted_by").GetString());

        var extra = Path.Combine(Media.TempDir(), "extra_merged.ts");
        File.WriteAllText(extra, "second batch");
        // A merge event for a new chunk, 999, starts a second batch that must be anchored by
        // exactly one more claim.
        worker.Services.GetRequiredService<RecorderEventBus>().Emit(new RecorderEvent.ChunkMerged(1, 999, extra, null, DateTime.UtcNow));
        await WorkerHost.Until(() => worker.Scoped(db => db.W012AnchorChains.Single().LastSequenceNumber == chain.LastSequenceNumber + 1));

        var second = worker.Scoped(db => db.W012AnchorChains.AsNoTracking().Single());
        var ext = (await CprClaim(standIns, second.LastClaimId!)).GetProperty("extensions");
        // The new claim carries the next sequence number and names the previous last claim, which
        // links the two batches into one chain.
        Assert.Equal((chain.LastSequenceNumber + 1, chain.LastClaimId),
            (ext.GetProperty("sequence_number").GetInt64(), ext.GetProperty("previous_claim_id").GetString()));
        Assert.Equal(second.LastClaimId, worker.Scoped(db => db.W012AnchorLeaves.Single(l => l.RecorderChunkId == 999).AnchorClaimId));
    }

    [Fact]
    public Task Anchors_from_start_signed_by_the_hub_under_the_resolved_grant() =>
        AnchorsFromStart([], (standIns, fingerprint) => Issuer.GrantAsync(standIns, fingerprint, ["work_session"]));

    [Fact]
    public Task Anchors_from_start_signed_by_the_seed_file_under_the_configured_grant()
    {
        var (publicKey, seed) = HybridKeyGenerator.Generate();
        var seedFile = Path.Combine(Media.TempDir(), "seed.json");
        File.WriteAllText(seedFile, JsonSerializer.Serialize(new { publicKey = Convert.ToBase64String(publicKey), seed = Convert.ToBase64String(seed) }));
        return AnchorsFromStart(
            new() { ["Registry:SigningKeySeedFile"] = seedFile, ["Work:Identity:AnchorGrantClaimId"] = "configuredgrant.issuer.1" },
            (_, _) => Task.FromResult("configuredgrant.issuer.1"));
    }

    [Fact]
    public async Task Leaf_recorder_hashes_each_variant_once_and_skips_missing_files()
    {
        await using var standIns = await StandInServer.StartAsync(0);
        using var workerDb = new TestDatabase();
        using var recorderDb = new TestDatabase();
        // A one-hour cadence; this test checks only the leaves that events produce.
        await using var worker = new WorkerHost(standIns, workerDb, recorderDb, new() { ["Work:Anchor:Cadence"] = "01:00:00" });
        var bus = worker.Services.GetRequiredService<RecorderEventBus>();
        var file = Path.Combine(Media.TempDir(), "a_audio.ts");
        File.WriteAllText(file, "first");

        // One path exists and the other does not, so only a "withaudio" leaf is expected, with the
        // SHA-512 of "first" and FileBytes 5, the length of "first".
        bus.Emit(new RecorderEvent.ChunkAudioMerged(7, 70, file, file + ".missing", DateTime.UtcNow));
        await WorkerHost.Until(() => worker.Scoped(db => db.W012AnchorLeaves.Any()));
        var leaf = worker.Scoped(db => db.W012AnchorLeaves.AsNoTracking().Single());
        Assert.Equal(("withaudio", Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData("first"u8)), 5L),
            (leaf.Variant, leaf.Sha512Hex, leaf.FileBytes));

        // The recorded variant comes again beside a new file of the same chunk: only the new one is added.
        File.WriteAllText(file, "changed");
        File.WriteAllText(file + ".32x", "speedup");
        // The existing file now holds "changed", but its leaf keeps the hash of "first", so each
        // variant of a chunk is hashed only once; the new ".32x" file adds the second leaf.
        bus.Emit(new RecorderEvent.ChunkAudioMerged(7, 70, file, file + ".32x", DateTime.UtcNow));
        await WorkerHost.Until(() => worker.Scoped(db => db.W012AnchorLeaves.Count() == 2));
        Assert.Equal(leaf.Sha512Hex, worker.Scoped(db => db.W012AnchorLeaves.Single(l => l.Variant == "withaudio").Sha512Hex));
        // Both events belong to the same stream and device, so only one chain exists.
        Assert.Equal(1, worker.Scoped(db => db.W012AnchorChains.Count()));
    }

    [Fact]
    public async Task Leaf_recorder_records_nothing_without_an_acting_identity()
    {
        await using var standIns = await StandInServer.StartAsync(0);
        using var workerDb = new TestDatabase();
        using var recorderDb = new TestDatabase();
        // An empty workspace id leaves the worker with no acting identity.
        await using var worker = new WorkerHost(standIns, workerDb, recorderDb, new() { ["Work:Identity:WorkspaceId"] = "" });
        var file = Path.Combine(Media.TempDir(), "b_merged.ts");
        File.WriteAllText(file, "x");

        worker.Services.GetRequiredService<RecorderEventBus>().Emit(new RecorderEvent.ChunkMerged(1, 1, file, null, DateTime.UtcNow));
        // With nothing to poll for, the test waits a fixed 1.5 seconds before checking that
        // nothing was written.
        await Task.Delay(1500);

        Assert.Equal((0, 0, 0), worker.Scoped(db => (db.W012AnchorLeaves.Count(), db.W012WorkStreams.Count(), db.W012AnchorChains.Count())));
    }
}
