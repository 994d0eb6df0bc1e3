/*
 * Runs WorkAnchorCycle.RunOnceAsync one tick at a time against a StandInServer and a freshly
 * migrated PostgreSQL database that holds one anchor chain row, with each test adding leaves and
 * then checking the outcome plus the submission, chain and leaf rows left behind. Lost answers are
 * simulated by a delegating handler that lets the request reach the server and then throws, so the
 * server holds the claim while the worker sees only a failure. Tick clears the change tracker on
 * both sides of the cycle, so every read comes from the database rather than from cached entities.
 */
using System.Text.Json;
using Catalog.CanonicalJson;
using Catalog.HybridCrypto;
using Catalog.RegistryClaimClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Security.Stubs;
using WorkerService.Anchor;
using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;
using WorkerService.Stack;

namespace Security.Tests;

/// <summary>WorkAnchorCycle's branches against the CPR stand-in and PostgreSQL.</summary>
public sealed class AnchorCycleTests : IAsyncLifetime
{
    /// <summary>
    /// Matches the StreamAssetId and DeviceId given to the seeded chain and to every leaf that
    /// AddLeaves writes.
    /// </summary>
    private const string Chain = "stream1:device1";
    /// <summary>
    /// Generated once for the class; BrokenSigner reports this same public key, so its claims
    /// differ from good ones only in the signature bytes.
    /// </summary>
    private static readonly (byte[] PublicKey, byte[] Seed) Key = HybridKeyGenerator.Generate();
    private readonly TestDatabase _db = new();
    private StandInServer _cpr = null!;
    private WorkerDbContext _ctx = null!;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own server, context and
    /// migrated schema, and starts with exactly one chain and no leaves.
    /// </summary>
    public async Task InitializeAsync()
    {
        _cpr = await StandInServer.StartAsync(0);
        _ctx = new WorkerDbContext(new DbContextOptionsBuilder<WorkerDbContext>().UseNpgsql(_db.ConnectionString).Options);
        await _ctx.Database.MigrateAsync();
        _ctx.W012AnchorChains.Add(new W012AnchorChain
        {
            ChainKey = Chain, WorkspaceId = "ws", StreamAssetId = "stream1", DeviceId = "device1",
            CprOperatorId = "op", RegistryType = WorkAnchorOptions.SessionRegistryType,
        });
        await _ctx.SaveChangesAsync();
    }

    /// <summary>
    /// The context is disposed before the database whose connection string it uses.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _ctx.DisposeAsync();
        await _cpr.DisposeAsync();
        _db.Dispose();
    }

    /// <summary>
    /// Each string becomes one leaf whose Sha512Hex is SHA-512 of the string's UTF-8 bytes and
    /// whose FilePath is the string itself, so no file has to exist on disk. RecorderChunkId adds
    /// the count of locally tracked leaves, 100 and a random number below 100000, so the first leaf
    /// gets 100 plus that random number.
    /// </summary>
    private void AddLeaves(params string[] contents)
    {
        foreach (var c in contents)
            _ctx.W012AnchorLeaves.Add(new W012AnchorLeaf
            {
                WorkspaceId = "ws", StreamAssetId = "stream1", DeviceId = "device1", RecorderSessionId = 1,
                RecorderChunkId = _ctx.W012AnchorLeaves.Local.Count + 100 + Random.Shared.Next(100000), Variant = "merged",
                Sha512Hex = Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(c))),
                FilePath = c, RecordedAt = DateTime.UtcNow, DigestedAt = DateTime.UtcNow,
            });
        _ctx.SaveChanges();
    }

    /// <summary>
    /// The delegate receives the request, the token and a callback that forwards to a real
    /// HttpClientHandler, so a test can await the callback to let the request reach the server and
    /// then throw to drop the answer.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>> send)
        : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            send(request, ct, () => base.SendAsync(request, ct));
    }

    /// <summary>One tick for the chain as stored now; <paramref name="http"/> may stand between the worker and CPR.</summary>
    private async Task<WorkAnchorOutcome> Tick(IWorkClaimSigner? signer = null, HttpClient? http = null)
    {
        // ExecuteUpdateAsync and SaveChanges can leave the tracker out of step with the stored
        // rows; clearing it makes the repository load the chain and leaves as they are in the
        // database.
        _ctx.ChangeTracker.Clear();
        var chain = await _ctx.W012AnchorChains.AsNoTracking().SingleAsync();
        var registry = new WorkRegistryClient(http ?? new HttpClient(),
            new WorkAnchorOptions(_cpr.BaseUrl, _cpr.BaseUrl, TimeSpan.FromMinutes(5)));
        // Unless a test passes another signer, claims are signed with the class key through
        // SeedWorkClaimSigner.
        var outcome = await WorkAnchorCycle.RunOnceAsync(chain, new EfWorkAnchorRepository(_ctx),
            signer ?? new SeedWorkClaimSigner(Key.PublicKey, Key.Seed), registry, new JcsSerializer(),
            new WorkAnchorOptions("", "", TimeSpan.FromMinutes(5)), DateTime.UtcNow, NullLogger.Instance);
        // Clearing again stops later tracking queries, such as the leaf check in the replay test,
        // from getting back entities the tick tracked with stale values.
        _ctx.ChangeTracker.Clear();
        return outcome;
    }

    private W012AnchorChain ChainRow() => _ctx.W012AnchorChains.AsNoTracking().Single();
    private List<W012AnchorSubmission> Submissions() => _ctx.W012AnchorSubmissions.AsNoTracking().OrderBy(s => s.Id).ToList();

    [Fact]
    public async Task Nothing_to_anchor_submits_nothing()
    {
        // With no leaves the tick returns NothingToAnchor, writes no submission and leaves the
        // chain at sequence 0.
        Assert.Equal(WorkAnchorOutcome.NothingToAnchor, await Tick());
        Assert.Empty(Submissions());
        Assert.Equal(0, ChainRow().LastSequenceNumber);
    }

    [Fact]
    public async Task A_lost_answer_leaves_the_row_pending_and_the_next_tick_replays_it()
    {
        AddLeaves("a", "b");
        var lost = new HttpClient(new Handler(async (_, _, send) =>
        {
            await send();
            throw new HttpRequestException("connection dropped after the request was sent");
        }));
        // The failed exchange yields Transient and leaves exactly one submission row in "pending".
        Assert.Equal(WorkAnchorOutcome.Transient, await Tick(http: lost));
        var pending = Assert.Single(Submissions());
        Assert.Equal("pending", pending.Status);

        // The second tick resends the pending row under its stored idempotency key, and the test
        // expects the row to settle as "replay" with the same key. The chain then advances to
        // sequence 1 with that claim id, and every leaf records that claim id and sequence 1.
        Assert.Equal(WorkAnchorOutcome.Anchored, await Tick());
        var settled = Assert.Single(Submissions());
        Assert.Equal(("replay", pending.ClientIdempotencyKey), (settled.Status, settled.ClientIdempotencyKey));
        Assert.Equal((1L, settled.ClaimId, 1L), (ChainRow().LastSequenceNumber, ChainRow().LastClaimId, ChainRow().LastClaimSeq));
        Assert.True(_ctx.W012AnchorLeaves.All(l => l.AnchorClaimId == settled.ClaimId && l.AnchorSequence == 1));
    }

    [Fact]
    public async Task An_ordinal_conflict_is_reconciled_when_our_root_landed()
    {
        AddLeaves("a");
        var lost = new HttpClient(new Handler(async (_, _, send) =>
        {
            await send();
            throw new HttpRequestException("dropped");
        }));
        Assert.Equal(WorkAnchorOutcome.Transient, await Tick(http: lost));
        // The persisted token is gone, so the next attempt mints a new one for the same batch.
        await _ctx.W012AnchorSubmissions.ExecuteUpdateAsync(u => u.SetProperty(s => s.ClientIdempotencyKey, "lost"));

        // The retry carries a new key for ordinal 1, so the server answers ORDINAL_CONFLICT.
        // Because the root stored there is the worker's own, the tick is expected to reconcile:
        // the row becomes "accepted", the response text is kept, and the chain moves to sequence
        // 1.
        Assert.Equal(WorkAnchorOutcome.Reconciled, await Tick());
        var settled = Assert.Single(Submissions());
        Assert.Equal("accepted", settled.Status);
        Assert.Contains("ORDINAL_CONFLICT", settled.CprResponse);
        Assert.Equal(1, ChainRow().LastSequenceNumber);
    }

    [Fact]
    public async Task A_divergent_ordinal_parks_the_chain_and_a_parked_chain_is_skipped()
    {
        // Another claim, built from other inputs, takes sequence 1 on stream1 at the server first,
        // so the worker's own claim for that ordinal meets a root that is not its own.
        await Issuer.SubmitAsync(_cpr, RegistryAnchorClaimBuilder.BuildClaim(new RegistryAnchorInputs(
            "stream1", "op", ClientIdempotencyToken.New(), "work_session", "elsewhere", 1, null,
            DateTime.UtcNow, DateTime.UtcNow, 1, new string('f', 128), DateTime.UtcNow)));
        AddLeaves("a");

        // That conflict yields Diverged and a "rejected" row with error code ORDINAL_CONFLICT.
        Assert.Equal(WorkAnchorOutcome.Diverged, await Tick());
        Assert.Equal(("rejected", "ORDINAL_CONFLICT"), (Submissions()[0].Status, Submissions()[0].ErrorCode));
        AddLeaves("b");
        // Once the chain is parked, new leaves produce no further submission and the chain stays
        // at sequence 0.
        Assert.Equal(WorkAnchorOutcome.Parked, await Tick());
        Assert.Single(Submissions());
        Assert.Equal(0, ChainRow().LastSequenceNumber);
    }

    /// <summary>
    /// Returns the class public key with a zero-filled signature of the combined hybrid length; the
    /// test expects the server to reject it with BAD_SIGNATURE.
    /// </summary>
    private sealed class BrokenSigner : IWorkClaimSigner
    {
        public Task<WorkClaimSignature> SignAsync(byte[] canonicalBytes, CancellationToken ct = default) =>
            Task.FromResult(new WorkClaimSignature(Key.PublicKey, new byte[HybridEd25519MlDsa65Signer.CombinedSignatureSize]));
    }

    [Fact]
    public async Task A_plain_rejection_parks_the_chain()
    {
        AddLeaves("a");
        Assert.Equal(WorkAnchorOutcome.Rejected, await Tick(new BrokenSigner()));
        Assert.Equal(("rejected", "BAD_SIGNATURE"), (Submissions()[0].Status, Submissions()[0].ErrorCode));
        // A rejection other than a conflict also parks the chain, so even a working signer on the
        // next tick gets Parked.
        Assert.Equal(WorkAnchorOutcome.Parked, await Tick());
    }

    [Fact]
    public async Task A_signer_without_its_hub_is_transient()
    {
        AddLeaves("a");
        // A hub signer whose client has its reconnect loop disabled and no hub started in this
        // test. Signing fails, which is expected to count as Transient with the row left
        // "pending", and a seed-signed tick afterwards anchors it.
        var hubSigner = new HubWorkClaimSigner(new WorkHubClient(1, Catalog.ModuleIpc.ModuleIdentity.Generate(),
            new Catalog.ModuleIpc.InMemoryCrossModulePublicKeyDirectory(), ModuleIpcTests.Log, disableReconnectLoop: true), WorkerHost.MachineFingerprint);
        Assert.Equal(WorkAnchorOutcome.Transient, await Tick(hubSigner));
        Assert.Equal("pending", Assert.Single(Submissions()).Status);
        Assert.Equal(WorkAnchorOutcome.Anchored, await Tick());
    }
}
