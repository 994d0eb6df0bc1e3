/*
 * Drives the worker's jobs through the services its Program registers, against PostgreSQL and a
 * StandInServer loaded with TaskServerData. It covers the legacy sign-in routes, the task cache,
 * hub asset vending and registration, registry reads, and the EFS package lifecycle with its error
 * classification. xUnit makes a new instance per test, so InitializeAsync gives each test fresh
 * databases, its own server and a worker with a one-hour anchor cadence. DisposeAsync tears these
 * down in reverse order. Tests that need other settings or data start their own worker and share
 * the recorder database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Catalog.CanonicalJson;
using Catalog.ModuleIpc;
using Catalog.RegistryClaimClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Security.Stubs;
using WorkerService.Anchor;
using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;
using WorkerService.Services;
using WorkerService.Storage;

namespace Security.Tests;

/// <summary>The worker's other jobs through its own registrations, against PostgreSQL and the stand-ins.</summary>
public sealed class WorkerJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Created with the instance, so each test gets its own databases, which are dropped in
    /// DisposeAsync.
    /// </summary>
    private readonly TestDatabase _workerDb = new();
    private readonly TestDatabase _recorderDb = new();
    private StandInServer _standIns = null!;
    private WorkerHost _worker = null!;

    /// <summary>The task server's users and tasks for these tests.</summary>
    private const string TaskServerData = """
        { "users": [ { "id": 1001, "username": "alice", "password": "alice-pass", "name": "Alice Example", "datacenter": "eu-west" } ],
          "tasks": [
            { "TaskID": 11, "SiteID": 2, "SiteName": "Zeta Site", "Title": "Audit logs", "Status": 0,
              "CreationTime": "2026-11-01T08:00:00Z", "Version": "2026-11-02T08:00:00Z", "Currency": "EUR", "Priority": 1,
              "Members": [ { "PersonID": 1001, "NumRecordedMinutes": 95 }, { "PersonID": 1002, "NumRecordedMinutes": 10 } ] },
            { "TaskID": 12, "SiteID": 1, "SiteName": "Alpha Site", "Title": "Write report", "Status": 0,
              "CreationTime": "2026-11-01T08:00:00Z", "Version": "2026-11-02T08:00:00Z", "Currency": null, "Priority": 2,
              "Members": [ { "PersonID": 1001, "NumRecordedMinutes": 30 } ] },
            { "TaskID": 13, "SiteID": 1, "SiteName": "Alpha Site", "Title": "Backup check", "Status": 0,
              "CreationTime": "2026-11-01T08:00:00Z", "Version": "2026-11-02T08:00:00Z", "Currency": "USD", "Priority": 0, "Members": [] },
            { "TaskID": 14, "SiteID": 3, "SiteName": null, "Title": "Loose task", "Status": 0,
              "CreationTime": "2026-11-01T08:00:00Z", "Version": "2026-11-02T08:00:00Z", "Currency": "EUR", "Priority": 0, "Members": [] },
            { "TaskID": 15, "SiteID": 1, "SiteName": "Alpha Site", "Title": "Closed task", "Status": 2, "Currency": "EUR", "Priority": 0, "Members": [] } ] }
        """;

    public async Task InitializeAsync()
    {
        // A fresh temp directory each time keeps one test's data file apart from another's.
        var dataFile = Path.Combine(Media.TempDir(), "data.json");
        File.WriteAllText(dataFile, TaskServerData);
        // operatorId is the value the vendor later reports back as OperatorId.
        _standIns = await StandInServer.StartAsync(0, dataFile, operatorId: "cprop");
        // Replaces WorkerHost's 2-second anchor cadence.
        _worker = new WorkerHost(_standIns, _workerDb, _recorderDb, new() { ["Work:Anchor:Cadence"] = "01:00:00" });
        // Reading Services makes the factory build and start the host now, so start-up failures
        // surface during set-up.
        _ = _worker.Services;
    }

    public async Task DisposeAsync()
    {
        // The worker stops before the server it calls, and before its databases are dropped.
        await _worker.DisposeAsync();
        await _standIns.DisposeAsync();
        _workerDb.Dispose();
        _recorderDb.Dispose();
    }

    /// <summary>
    /// Fails the test on any other status before reading the body.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response, HttpStatusCode status)
    {
        Assert.Equal(status, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Legacy_sign_in_routes_sign_in_and_out()
    {
        var http = _worker.CreateClient();
        Assert.Equal("signed-out", (await Json(await http.GetAsync("/api/legacy-auth/status"), HttpStatusCode.OK)).GetProperty("status").GetString());

        // The username is trimmed before the lookup, so " alice " signs in.
        var login = await Json(await http.PostAsJsonAsync("/api/legacy-auth/login", new { username = " alice ", password = "alice-pass" }), HttpStatusCode.OK);
        Assert.Equal(("signed-in", "Alice Example", "eu-west"),
            (login.GetProperty("status").GetString(), login.GetProperty("userName").GetString(), login.GetProperty("datacenter").GetString()));
        var status = await Json(await http.GetAsync("/api/legacy-auth/status"), HttpStatusCode.OK);
        // The status route reports the session's origin as "legacy".
        Assert.Equal(("signed-in", "Alice Example", "legacy"),
            (status.GetProperty("status").GetString(), status.GetProperty("userName").GetString(), status.GetProperty("source").GetString()));
        Assert.True(status.GetProperty("expires").GetDateTime() > DateTime.UtcNow);

        Assert.Equal("signed-out", (await Json(await http.PostAsync("/api/legacy-auth/logout", null), HttpStatusCode.OK)).GetProperty("status").GetString());
        Assert.Equal("signed-out", (await Json(await http.GetAsync("/api/legacy-auth/status"), HttpStatusCode.OK)).GetProperty("status").GetString());

        // A blank password and an empty username are both answered with 400.
        await Json(await http.PostAsJsonAsync("/api/legacy-auth/login", new { username = "alice", password = " " }), HttpStatusCode.BadRequest);
        await Json(await http.PostAsJsonAsync("/api/legacy-auth/login", new { username = "", password = "x" }), HttpStatusCode.BadRequest);
        // A wrong password gets 401 with both a message and a machine-readable code.
        var refused = await Json(await http.PostAsJsonAsync("/api/legacy-auth/login", new { username = "alice", password = "wrong" }), HttpStatusCode.Unauthorized);
        Assert.Equal(("Invalid username or password", "invalid-credentials"), (refused.GetProperty("error").GetString(), refused.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Legacy_sign_in_routes_answer_disabled_when_the_back_end_is_off()
    {
        // The second worker gets a separate worker database but shares the recorder database.
        using var workerDb = new TestDatabase();
        await using var worker = new WorkerHost(_standIns, workerDb, _recorderDb, new() { ["LegacyAuth:Enabled"] = "false" });
        var http = worker.CreateClient();
        var status = await Json(await http.GetAsync("/api/legacy-auth/status"), HttpStatusCode.OK);
        // Even when disabled, status keeps the same five fields in the same order.
        Assert.Equal(["status", "userName", "datacenter", "expires", "source"], status.EnumerateObject().Select(p => p.Name));
        Assert.Equal("disabled", status.GetProperty("status").GetString());
        // Login and logout both answer 409 while the back end is off.
        Assert.Equal("legacy-auth-disabled", (await Json(await http.PostAsJsonAsync("/api/legacy-auth/login",
            new { username = "alice", password = "alice-pass" }), HttpStatusCode.Conflict)).GetProperty("error").GetString());
        await Json(await http.PostAsync("/api/legacy-auth/logout", null), HttpStatusCode.Conflict);
    }

    /// <summary>
    /// Each call gets its own scope, so the TaskService and DbContext are new and see the latest
    /// rows.
    /// </summary>
    private async Task<T> InScope<T>(Func<TaskService, WorkerDbContext, Task<T>> use)
    {
        using var scope = _worker.Services.CreateScope();
        return await use(scope.ServiceProvider.GetRequiredService<TaskService>(), scope.ServiceProvider.GetRequiredService<WorkerDbContext>());
    }

    [Fact]
    public async Task Tasks_are_cached_from_the_task_server_and_refreshed_when_stale()
    {
        var login = _worker.Services.GetRequiredService<LegacyLoginService>();
        Assert.True((await login.LoginAsync("alice", "alice-pass")).Success);

        // Task 15 has Status 2 and is left out. The rest are grouped by site name, with the task
        // that lacks a site name last.
        var tasks = await InScope((t, _) => t.GetTasksAsync());
        Assert.Equal(["Backup check", "Write report", "Audit logs", "Loose task"], tasks.Select(t => t.Name));
        // Minutes are the signed-in user's own (id 1001): "Audit logs" shows 95, not 95 plus the
        // other member's 10.
        Assert.Equal([0, 30, 95, 0], tasks.Select(t => t.TotalRecordedMinutes));
        Assert.All(tasks, t => Assert.Equal("open", t.Status));
        // "Write report" has a null Currency on the server and is read as "EUR".
        Assert.Equal(("USD", "EUR"), (tasks[0].Currency, tasks[1].Currency));

        // A fresh cache is served as it is; a stale one, or a forced refresh, is read again and loses
        // what the server no longer has.
        await InScope((_, db) => db.TaskCaches.Where(c => c.Id == 11).ExecuteUpdateAsync(u => u.SetProperty(c => c.Name, "Renamed here")));
        // The cache is fresh, so the local rename is served without asking the server.
        Assert.Contains(await InScope((t, _) => t.GetTasksAsync()), t => t.Name == "Renamed here");
        // Twenty minutes old counts as stale, so the next read reloads and the server's name comes
        // back.
        await InScope((_, db) => db.TaskCaches.ExecuteUpdateAsync(u => u.SetProperty(c => c.CachedAt, DateTime.UtcNow.AddMinutes(-20))));
        Assert.Contains(await InScope((t, _) => t.GetTasksAsync()), t => t.Name == "Audit logs");
        await InScope((_, db) => { db.TaskCaches.Add(new TaskCache { Id = 99, Name = "Gone", Version = DateTime.UtcNow }); return db.SaveChangesAsync(); });
        // A forced refresh drops row 99, which the server does not list, leaving 4 tasks.
        Assert.Equal(4, (await InScope((t, _) => t.GetTasksAsync(forceRefresh: true))).Count);
        Assert.Null(await InScope((t, _) => t.GetTaskAsync(99)));

        var bySite = await InScope((t, _) => t.GetTasksBySiteAsync());
        // Groups keep the site order, and a missing site name is grouped as "Unknown".
        Assert.Equal(["Alpha Site", "Zeta Site", "Unknown"], bySite.Keys);
        Assert.Equal("Loose task", bySite["Unknown"].Single().Name);

        // A token the task server does not know (401), or no session at all, leaves the cache as it was.
        var auth = _worker.Services.GetRequiredService<AuthService>();
        // A token the server does not accept, set directly on the session.
        auth.Session = auth.Session! with { Token = "unknown-token" };
        await InScope((_, db) => db.TaskCaches.Where(c => c.Id == 11).ExecuteUpdateAsync(u => u.SetProperty(c => c.Name, "Kept")));
        // The refresh reports 0 and the local rename survives, so a failed read leaves the cache
        // as it was.
        Assert.Equal(0, await InScope((t, _) => t.RefreshTasksAsync()));
        Assert.Contains(await InScope((t, _) => t.GetTasksAsync(forceRefresh: true)), t => t.Name == "Kept");
        login.Logout();
        // With no session the refresh also reports 0.
        Assert.Equal(0, await InScope((t, _) => t.RefreshTasksAsync()));
    }

    [Fact]
    public async Task Tasks_closed_on_the_server_are_gone_from_the_list_after_a_refresh()
    {
        // A server with no tasks at all, started just for this test.
        var dataFile = Path.Combine(Media.TempDir(), "data.json");
        File.WriteAllText(dataFile, """{ "users": [ { "id": 1001, "username": "alice", "password": "alice-pass" } ], "tasks": [] }""");
        await using var standIns = await StandInServer.StartAsync(0, dataFile, operatorId: "cprop");
        using var workerDb = new TestDatabase();
        await using var worker = new WorkerHost(standIns, workerDb, _recorderDb, new() { ["Work:Anchor:Cadence"] = "01:00:00" });
        Assert.True((await worker.Services.GetRequiredService<LegacyLoginService>().LoginAsync("alice", "alice-pass")).Success);

        using var scope = worker.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        db.TaskCaches.Add(new TaskCache { Id = 11, Name = "Closed there", Version = DateTime.UtcNow });
        await db.SaveChangesAsync();
        // Task 11 exists only in the cache, and the forced refresh removes it.
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<TaskService>().GetTasksAsync(forceRefresh: true));
    }

    [Fact]
    public async Task Hub_vends_and_registers_assets_through_the_worker_client()
    {
        var vendor = _worker.Services.GetRequiredService<IWorkAssetIdVendor>();
        // Two ids in "sequential" mode; the next call relies on the default mode.
        var sequential = await vendor.AcquireAsync(2, "tok-sequential-0001", "sequential");
        Assert.Equal(("cprop", 2), (sequential.OperatorId, sequential.AssetIds.Count));
        var shuffled = await vendor.AcquireAsync(1, "tok-shuffled-00001");

        var registrar = _worker.Services.GetRequiredService<IWorkAssetRegistrar>();
        // Registration uses the same token the id was vended with.
        await registrar.RegisterAsync(shuffled.AssetIds[0], "{}"u8.ToArray(), "application/json", "tok-shuffled-00001");

        // "random" is not an accepted mode.
        await Assert.ThrowsAsync<ArgumentException>(() => vendor.AcquireAsync(1, "tok-shuffled-00001", "random"));
        // A count of zero is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => vendor.AcquireAsync(0, "tok-shuffled-00001"));
        // "short" fails the token format.
        await Assert.ThrowsAsync<ArgumentException>(() => vendor.AcquireAsync(1, "short"));
    }

    [Fact]
    public async Task Hub_answers_that_are_malformed_or_missing_raise_hub_errors()
    {
        // The answers lack operatorId, lack assetIds, hold a non-string id, or hold an empty id
        // list, and each one is reported as "malformed-response".
        foreach (var answer in new object[] { new { assetIds = new[] { "a" } }, new { operatorId = "op" }, new { operatorId = "op", assetIds = new object[] { 1 } }, new { operatorId = "op", assetIds = Array.Empty<string>() } })
            Assert.Equal("malformed-response", (await Assert.ThrowsAsync<WorkHubException>(() =>
                new HubWorkAssetIdVendor(new AnsweringHub(answer)).AcquireAsync(1, "tok-0123456789abcdef"))).Code);
        // An empty claimId from the hub is malformed too.
        Assert.Equal("malformed-response", (await Assert.ThrowsAsync<WorkHubException>(() =>
            new HubWorkAssetRegistrar(new AnsweringHub(new { claimId = "" }), new JcsSerializer()).RegisterAsync("a", [1], "x", "t"))).Code);
        var counting = new AnsweringHub(new { });
        // A token with a space and punctuation is refused before the hub is called, as Calls
        // staying at 0 shows.
        await Assert.ThrowsAsync<ArgumentException>(() => new HubWorkAssetIdVendor(counting).AcquireAsync(1, "bad token!!!!!!!!!"));
        Assert.Equal(0, counting.Calls);
    }

    [Fact]
    public async Task Registry_reads_assets_claims_and_grants()
    {
        var registry = _worker.Services.GetRequiredService<WorkRegistryClient>();
        var vendor = _worker.Services.GetRequiredService<IWorkAssetIdVendor>();
        // The asset is vended and registered first; Issuer then submits an anchor at sequence 1
        // for it.
        var assetId = (await vendor.AcquireAsync(1, "tok-registry-00001")).AssetIds[0];
        await _worker.Services.GetRequiredService<IWorkAssetRegistrar>().RegisterAsync(assetId, [1], "application/json", "tok-registry-00001");
        var token = ClientIdempotencyToken.New();
        var root = new string('b', 128);
        var claimId = await Issuer.SubmitAsync(_standIns, RegistryAnchorClaimBuilder.BuildClaim(new RegistryAnchorInputs(
            assetId, "op", token, "work_session", "catalog-work", 1, null, DateTime.UtcNow, DateTime.UtcNow, 1, root, DateTime.UtcNow)));

        var asset = (await registry.GetAssetAsync(assetId))!;
        // The asset's latest claim is the anchor, its kind is "work", and it counts 2 claims after
        // the registration and the anchor made here.
        Assert.Equal((claimId, "work", 2), (asset.LatestClaimId, asset.Kind, asset.ClaimCount));
        Assert.Equal(new WorkAnchoredClaim(claimId, root, 1), await registry.GetAnchoredClaimAsync(claimId));
        // A lookup by idempotency token finds the same claim as a lookup by id.
        Assert.Equal(new WorkAnchoredClaim(claimId, root, 1), await registry.GetAnchoredClaimByTokenAsync(token));
        var grant = await Issuer.GrantAsync(_standIns, WorkerHost.MachineFingerprint);
        // A grant to the worker's fingerprint is its only active grant.
        Assert.Equal(grant, Assert.Single(await registry.ListActiveGrantsAsync(WorkerHost.MachineFingerprint)).GrantClaimId);

        // Reads of an unknown asset, claim or token give null, not an exception.
        Assert.Null(await registry.GetAssetAsync("nosuchasset"));
        Assert.Null(await registry.GetAnchoredClaimAsync("no.such.1"));
        Assert.Null(await registry.GetAnchoredClaimByTokenAsync(ClientIdempotencyToken.New()));

        // With both URLs empty the client is not configured, and a read fails with
        // "cpr-api-unconfigured".
        var unconfigured = new WorkRegistryClient(new HttpClient(), new WorkAnchorOptions("", "", TimeSpan.FromMinutes(5)));
        Assert.False(unconfigured.IsConfigured);
        Assert.Equal("cpr-api-unconfigured", (await Assert.ThrowsAsync<WorkCprException>(() => unconfigured.GetAssetAsync(assetId))).Reason);
        // With an API URL set but nothing answering there, the read fails with
        // "cpr-api-unreachable".
        var unreachable = new WorkRegistryClient(new HttpClient(), new WorkAnchorOptions("", "http://127.0.0.1:1", TimeSpan.FromMinutes(5)));
        Assert.Equal("cpr-api-unreachable", (await Assert.ThrowsAsync<WorkCprException>(() => unreachable.ListActiveGrantsAsync("x"))).Reason);
    }

    [Fact]
    public async Task Efs_package_goes_from_plan_to_sealed_submission()
    {
        var efs = _worker.Services.GetRequiredService<EfsLifecycleClient>();
        var dir = Media.TempDir();
        // Three files of 100 random bytes each.
        var files = Enumerable.Range(1, 3).Select(i => Path.Combine(dir, $"f{i}.bin")).ToList();
        files.ForEach(f => File.WriteAllBytes(f, RandomNumberGenerator.GetBytes(100)));

        var identity = await efs.GetIdentityAsync();
        Assert.True(identity.Available);
        var publisher = identity.Identity!;
        var plan = await efs.PlanAsync(files, "op");
        // 300 bytes split into 2 parts. The offsets 0 and 2 mean the first part holds two files
        // and the second part starts at file 2.
        Assert.Equal((2, 300L), (plan.PartCount, plan.TotalPlaintextBytes));
        Assert.Equal([0, 2], plan.Parts.Select(p => p.FileNumberOffset));

        var package = await efs.OpenAsync("asset1", "master", "op", publisher, plan);
        foreach (var part in plan.Parts)
            Assert.Equal(part.PartNr, (await efs.AppendPartAsync(package.PackageId, package.SubmissionId, part.PartNr, part.FileNumberOffset,
                part.Files, part.PartNr == 1, plan.GlobalFiles, publisher)).PartNr);
        // Sealing uses the publisher identity returned by GetIdentityAsync.
        var sealedPackage = await efs.SealAsync(package.PackageId, publisher.Cid, publisher.SigningKeyFingerprint);
        Assert.Equal((package.PackageId, 2), (sealedPackage.PackageId, sealedPackage.PartCount));
        var submission = (await efs.GetSubmissionAsync(package.SubmissionId))!;
        // The submission records the seal and both parts.
        Assert.Equal(("sealed", 2), (submission.State, submission.PartsSent));
        Assert.Null(await efs.GetSubmissionAsync(999_999));

        // An append after sealing is refused as AlreadySealed with HTTP 409.
        var afterSeal = await Assert.ThrowsAsync<EfsLifecycleException>(() => efs.AppendPartAsync(package.PackageId, package.SubmissionId, 3, 4,
            plan.Parts[0].Files, false, null, publisher));
        Assert.Equal((EfsFailureKind.AlreadySealed, "package-sealed", HttpStatusCode.Conflict), (afterSeal.Kind, afterSeal.Reason, afterSeal.Status));

        var other = await efs.OpenAsync("asset1", "master", "op", publisher, plan);
        // On a fresh package, appending part 2 before part 1 is OutOfSequence.
        var outOfOrder = await Assert.ThrowsAsync<EfsLifecycleException>(() => efs.AppendPartAsync(other.PackageId, other.SubmissionId, 2, 2,
            plan.Parts[1].Files, false, null, publisher));
        Assert.Equal((EfsFailureKind.OutOfSequence, "append"), (outOfOrder.Kind, outOfOrder.Operation));
        Assert.True(await efs.DiscardAsync(other.PackageId, publisher.Cid));
        // Discarding an unknown package is a permanent failure, and so is planning a file that
        // does not exist.
        Assert.Equal(EfsFailureKind.Permanent, (await Assert.ThrowsAsync<EfsLifecycleException>(() => efs.DiscardAsync("nosuch", publisher.Cid))).Kind);
        Assert.Equal(EfsFailureKind.Permanent, (await Assert.ThrowsAsync<EfsLifecycleException>(() => efs.PlanAsync([Path.Combine(dir, "missing")], "op"))).Kind);
    }

    /// <summary>
    /// The reason decides first, and the status is used only when the reason is absent or unknown:
    /// 500 with "package-sealed" is AlreadySealed, while 409 with an unrecognised reason falls back
    /// to OutOfSequence.
    /// </summary>
    [Theory]
    [InlineData(401, null, EfsFailureKind.IdentityUnavailable)]
    [InlineData(403, null, EfsFailureKind.GrantMemo)]
    [InlineData(409, "something-new", EfsFailureKind.OutOfSequence)]
    [InlineData(429, null, EfsFailureKind.Transient)]
    [InlineData(404, null, EfsFailureKind.Permanent)]
    [InlineData(503, null, EfsFailureKind.Transient)]
    [InlineData(500, "package-sealed", EfsFailureKind.AlreadySealed)]
    [InlineData(400, "vault-locked", EfsFailureKind.IdentityUnavailable)]
    [InlineData(400, "OperatorRejected", EfsFailureKind.GrantMemo)]
    [InlineData(400, "submission-cancelled", EfsFailureKind.SubmissionCancelled)]
    public void Efs_errors_are_classified_by_reason_then_status(int status, string? reason, EfsFailureKind kind) =>
        Assert.Equal(kind, EfsErrorClassifier.Classify((HttpStatusCode)status, reason));

    [Fact]
    public void Efs_grant_memo_window_ends_permanent_only_for_an_owner_mismatch()
    {
        // After the grant memo window, an owner mismatch becomes permanent, while
        // operator-rejected stays transient.
        Assert.Equal(EfsFailureKind.Permanent, EfsErrorClassifier.AfterGrantMemoWindow("effective-owner-mismatch"));
        Assert.Equal(EfsFailureKind.Transient, EfsErrorClassifier.AfterGrantMemoWindow("operator-rejected"));
    }
}

/// <summary>The no-dashboard switch is process-wide, so this runs apart from the tests that start workers.</summary>
[CollectionDefinition(nameof(NoDashboard), DisableParallelization = true)]
public sealed class NoDashboard;

/// <summary>
/// Belongs to the NoDashboard collection, which runs without parallelism.
/// </summary>
[Collection(nameof(NoDashboard))]
public class NoDashboardTests
{
    [Fact]
    public async Task Hub_calls_fail_not_connected_when_the_dashboard_is_switched_off()
    {
        await using var standIns = await StandInServer.StartAsync(0);
        // Set before the hub is built, and cleared in finally so that hubs built by later tests
        // connect normally.
        Environment.SetEnvironmentVariable(WorkHubClient.DisableEnvVar, "1");
        try
        {
            await using var hub = new WorkHubClient(standIns.Port, ModuleIdentity.Generate(), new InMemoryCrossModulePublicKeyDirectory(), ModuleIpcTests.Log);
            // The vendor's call fails with "dashboard-not-connected", and the hub reports that it
            // is not connected.
            var ex = await Assert.ThrowsAsync<WorkHubException>(() => new HubWorkAssetIdVendor(hub).AcquireAsync(1, "tok-0123456789abcdef"));
            Assert.Equal("dashboard-not-connected", ex.Code);
            Assert.False(hub.IsConnected);
        }
        finally
        {
            Environment.SetEnvironmentVariable(WorkHubClient.DisableEnvVar, null);
        }
    }
}
