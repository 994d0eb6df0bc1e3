/*
 * Checks how the worker chooses a claim signer, how the hub-backed signer screens hub answers, and
 * how an anchor grant is found at the registry. Identity builds a configuration-backed identity
 * provider with a fixed workspace, fingerprint and operator plus an optional seed file path; the
 * factory is expected to use a seed signer when that path names a key file and a hub signer when
 * the path is empty. Hub answers are canned through AnsweringHub, and grants are issued at a
 * StandInServer.
 */
using System.Text.Json;
using Catalog.HybridCrypto;
using Microsoft.Extensions.Configuration;
using Security.Stubs;
using WorkerService.Anchor;
using WorkerService.Hub;
using WorkerService.Stack;

namespace Security.Tests;

public class AnchorSigningTests
{
    private static ConfiguredWorkIdentityProvider Identity(string? seedFile) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Work:Identity:WorkspaceId"] = "ws", ["Work:Identity:MachineFingerprint"] = WorkerHost.MachineFingerprint,
            ["Work:Identity:CprOperatorId"] = "op", ["Registry:SigningKeySeedFile"] = seedFile,
        }).Build());

    [Fact]
    public async Task Signer_factory_prefers_the_seed_file_and_reuses_it()
    {
        var (publicKey, seed) = HybridKeyGenerator.Generate();
        var seedFile = Path.Combine(Media.TempDir(), "seed.json");
        // The seed file is JSON holding base64 publicKey and seed fields.
        File.WriteAllText(seedFile, JsonSerializer.Serialize(new { publicKey = Convert.ToBase64String(publicKey), seed = Convert.ToBase64String(seed) }));
        var identity = Identity(seedFile);
        var acting = (await identity.GetActingIdentityAsync())!;
        var factory = new WorkClaimSignerFactory(new AnsweringHub(new { }), identity, ModuleIpcTests.Log);

        var signer = factory.Create(acting);
        Assert.IsType<SeedWorkClaimSigner>(signer);
        // A second Create for the same acting identity returns the same signer instance.
        Assert.Same(signer, factory.Create(acting));
        var signature = await signer.SignAsync("claim"u8.ToArray());
        Assert.Equal(publicKey, signature.PublicKey);
        // The signature verifies under the hybrid profile with the public key written to the file.
        Assert.True(new HybridEd25519MlDsa65SignatureVerifier().Verify("claim"u8, signature.Signature, publicKey, SigningProfiles.HybridEd25519MlDsa65));

        // An empty seed path makes the factory fall back to the hub signer.
        Assert.IsType<HubWorkClaimSigner>(new WorkClaimSignerFactory(new AnsweringHub(new { }), Identity(""), ModuleIpcTests.Log).Create(acting));
        File.WriteAllText(seedFile, "{}");
        // A file that lacks both fields makes Load throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => SeedWorkClaimSigner.Load(seedFile));
    }

    [Fact]
    public async Task Hub_signer_refuses_a_bad_fingerprint_and_malformed_answers()
    {
        // 1984 bytes equals 32 for an Ed25519 key plus 1952 for an ML-DSA-65 public key; the test
        // expects that key length to pass, along with a 10-byte signature.
        var good = new { publicKey = Convert.ToBase64String(new byte[1984]), signature = Convert.ToBase64String(new byte[10]) };
        Assert.Equal(1984, (await new HubWorkClaimSigner(new AnsweringHub(good), WorkerHost.MachineFingerprint).SignAsync([1])).PublicKey.Length);
        // A fingerprint of "abc" is refused with ArgumentException even when the hub answer is
        // good.
        await Assert.ThrowsAsync<ArgumentException>(() => new HubWorkClaimSigner(new AnsweringHub(good), "abc").SignAsync([1]));
        // A missing key, a key that is not base64, and a 32-byte key each count as malformed.
        foreach (var answer in new object[]
        {
            new { signature = "AA==" },
            new { publicKey = "not base64!", signature = "AA==" },
            new { publicKey = Convert.ToBase64String(new byte[32]), signature = "AA==" },
        })
        {
            var ex = await Assert.ThrowsAsync<WorkHubException>(() => new HubWorkClaimSigner(new AnsweringHub(answer), WorkerHost.MachineFingerprint).SignAsync([1]));
            Assert.Equal("malformed-response", ex.Code);
        }
    }

    [Fact]
    public async Task Grant_resolver_finds_an_active_anchor_grant_for_the_fingerprint()
    {
        await using var cpr = await StandInServer.StartAsync(0);
        var registry = new WorkRegistryClient(new HttpClient(), new WorkAnchorOptions(cpr.BaseUrl, cpr.BaseUrl, TimeSpan.FromMinutes(5)));
        var resolver = new WorkGrantResolver(registry);
        // With no grants at the server the resolver returns null.
        Assert.Null(await resolver.ResolveAnchorGrantAsync(WorkerHost.MachineFingerprint, DateTime.UtcNow));

        await Issuer.GrantAsync(cpr, WorkerHost.MachineFingerprint, ["other_registry"]);
        // A grant that names only another registry does not count.
        Assert.Null(await resolver.ResolveAnchorGrantAsync(WorkerHost.MachineFingerprint, DateTime.UtcNow));

        var open = await Issuer.GrantAsync(cpr, WorkerHost.MachineFingerprint);
        // A grant issued without a registry list is found, and the resolver returns the same id
        // that GrantAsync returned.
        Assert.Equal(open, await resolver.ResolveAnchorGrantAsync(WorkerHost.MachineFingerprint, DateTime.UtcNow));
    }
}
