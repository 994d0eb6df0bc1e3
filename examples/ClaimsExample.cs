/*
 * Builds a delegation grant for a freshly generated grantee key and canonicalizes its JSON. It
 * then signs the canonical bytes with a second generated issuer key and wraps the claim and proof
 * in an envelope. Only the claim text, proof algorithm fields and key and signature lengths are
 * printed.
 */
using System.Text;
using System.Text.Json.Nodes;
using Catalog.CanonicalJson;
using Catalog.HybridCrypto;
using Catalog.RegistryClaimClient;

namespace Security.Examples;

/// <summary>Catalog.RegistryClaimClient: a delegation grant for a fresh hybrid key, canonicalized and signed.</summary>
public static class ClaimsExample
{
    public static void Run()
    {
        var (granteeKey, _) = HybridKeyGenerator.Generate();
        var claim = DelegationClaimBuilder.BuildGrantClaim(new DelegationGrantInputs(
            Subject: "a000000000000001",
            CprOperatorId: "example-operator",
            ClientIdempotencyKey: ClientIdempotencyToken.New(),
            GranteeKeyFingerprint: HybridKeyGenerator.ComputeFingerprint(granteeKey),
            Operations: ["anchor"],
            ClientAssertedTime: DateTime.UtcNow,
            AnchorRegistryTypes: ["work_session"]));

        // Signing the canonical form instead of ToJsonString output makes the signature cover one
        // byte sequence whatever the property order or spacing.
        var canonical = new JcsSerializer().Canonicalize(claim.ToJsonString());
        var (issuerKey, issuerSeed) = HybridKeyGenerator.Generate();
        var signer = new HybridSeedClaimSigner(issuerKey, issuerSeed);
        var envelope = new JsonObject
        {
            ["claim"] = JsonNode.Parse(canonical),
            ["proof"] = RegistryClaimEnvelope.BuildProof(signer.CombinedPublicKey, signer.Sign(canonical)),
        };
        // canonical is a byte array, so it is decoded as UTF-8 for display and its Length counts
        // bytes.
        Console.WriteLine($"canonical claim ({canonical.Length} bytes): {Encoding.UTF8.GetString(canonical)}");
        var proof = envelope["proof"]!;
        Console.WriteLine($"proof: {proof["algorithm"]}/{proof["parameter_set"]}, public key {((string)proof["public_key"]!).Length} chars, signature {((string)proof["signature"]!).Length} chars");
    }
}
