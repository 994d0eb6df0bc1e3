/*
 * Runs the worker's own Program in-process through WebApplicationFactory. Its two connection
 * strings point at fresh TestDatabase instances, and every outbound base URL points at one
 * StandInServer. Issuer signs claims with one key pair and submits them to that server as a
 * separate party would, and AnsweringHub replaces the hub client with a fixed reply. The settings
 * are gathered in the constructor and applied when the factory first builds the host, so overrides
 * must be passed in before Services or CreateClient is touched.
 */
using System.Text.Json;
using Catalog.CanonicalJson;
using Catalog.HybridCrypto;
using Catalog.RegistryClaimClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Security.Stubs;
using WorkerService.Hub;
using WorkerService.Data;

namespace Security.Tests;

/// <summary>The worker as Program starts it, with settings pointing at the stand-ins and fresh databases.</summary>
public sealed class WorkerHost : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    /// <summary>
    /// Every remote base URL points at the same StandInServer, and anchoring defaults to every 2
    /// seconds.
    /// </summary>
    public WorkerHost(StandInServer standIns, TestDatabase worker, TestDatabase recorder, Dictionary<string, string?>? overrides = null)
    {
        _settings = new()
        {
            ["ConnectionStrings:Worker"] = worker.ConnectionString,
            ["ConnectionStrings:Recorder"] = recorder.ConnectionString,
            ["Dashboard:Port"] = standIns.Port.ToString(),
            ["Work:Cpr:BaseUrl"] = standIns.BaseUrl,
            ["Work:Cpr:ApiBaseUrl"] = standIns.BaseUrl,
            ["Work:Anchor:Cadence"] = "00:00:02",
            ["LegacyAuth:BaseUrl"] = standIns.BaseUrl,
            ["TaskServer:BaseUrl"] = standIns.BaseUrl,
            ["Efs:BaseUrl"] = standIns.BaseUrl,
            ["Work:Identity:MachineFingerprint"] = MachineFingerprint,
        };
        // Overrides are applied after the defaults, so they replace them; a null value is passed
        // through as it is.
        foreach (var (key, value) in overrides ?? []) _settings[key] = value;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // UseSetting puts each value into the host's configuration.
        foreach (var (key, value) in _settings) builder.UseSetting(key, value);
    }

    /// <summary>
    /// Used both as the worker's machine fingerprint and as the grantee in Issuer grants, so
    /// registry lookups by this fingerprint find grants made for this worker.
    /// </summary>
    public const string MachineFingerprint =
        "7e57f1e2a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e6f708192a3b4c5d6e7f8091a2b3c4d5e";

    public T Scoped<T>(Func<WorkerDbContext, T> read)
    {
        // A scope per call gives a fresh WorkerDbContext, so nothing tracked by an earlier read
        // carries into the next one.
        using var scope = Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<WorkerDbContext>());
    }

    /// <summary>Polls until <paramref name="done"/> holds or the time runs out.</summary>
    public static async Task Until(Func<bool> done, int seconds = 90)
    {
        // Checks every 250 ms and counts only the delays, so with the default 90 s at most 360
        // waits happen before the assertion fails, however long done itself takes.
        for (var waited = 0; !done(); waited += 250)
        {
            Assert.True(waited < seconds * 1000, "timed out waiting");
            await Task.Delay(250);
        }
    }
}

/// <summary>Claims the tests put at the CPR stand-in themselves, as an issuer would.</summary>
public static class Issuer
{
    /// <summary>
    /// One key pair for the whole test run, shared by every Issuer submission.
    /// </summary>
    private static readonly (byte[] PublicKey, byte[] Seed) Key = HybridKeyGenerator.Generate();

    public static async Task<string> SubmitAsync(StandInServer standIns, System.Text.Json.Nodes.JsonObject claim)
    {
        // The signature covers the canonical bytes of the claim, not its ToJsonString output.
        var canonical = new JcsSerializer().Canonicalize(claim.ToJsonString());
        var signer = new HybridSeedClaimSigner(Key.PublicKey, Key.Seed);
        var envelope = new System.Text.Json.Nodes.JsonObject
        {
            ["claim"] = claim,
            ["proof"] = RegistryClaimEnvelope.BuildProof(signer.CombinedPublicKey, signer.Sign(canonical)),
        };
        var result = await new HttpClaimSubmitter().SubmitAsync(new HttpClient(), standIns.BaseUrl,
            System.Text.Encoding.UTF8.GetBytes(envelope.ToJsonString()));
        // Any result other than SubmitAccepted fails the calling test.
        return Assert.IsType<SubmitAccepted>(result).ClaimId;
    }

    /// <summary>
    /// A grant of the anchor operation only, optionally limited to registry types, from a fixed
    /// issuer subject.
    /// </summary>
    public static Task<string> GrantAsync(StandInServer standIns, string granteeFingerprint, IReadOnlyList<string>? registryTypes = null) =>
        SubmitAsync(standIns, DelegationClaimBuilder.BuildGrantClaim(new DelegationGrantInputs(
            "issuerstream", "issuer", ClientIdempotencyToken.New(), granteeFingerprint, ["anchor"], DateTime.UtcNow,
            AnchorRegistryTypes: registryTypes, Kind: "work")));
}

/// <summary>A hub that answers every request with <paramref name="answer"/>, for the callers' answer handling.</summary>
public sealed class AnsweringHub(object answer) : IWorkHubClient
{
    public int Calls { get; private set; }
    public bool IsConnected => true;
    public Task EnsureModuleRegisteredAsync(string peerServiceId, CancellationToken ct = default) => Task.CompletedTask;
    public Task<JsonElement> SendAndAwaitAsync(string peerServiceId, string mode, Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?> extraFields, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        // Calls lets tests show that input checks refuse a request before the hub is reached.
        Calls++;
        // Every argument is ignored; the properties of the answer object become the reply.
        return Task.FromResult(JsonSerializer.SerializeToElement(answer));
    }
}
