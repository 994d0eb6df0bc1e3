using System.Buffers.Text;
using System.Text.Json.Nodes;
using Catalog.HybridCrypto;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// The proof half of a claim envelope: the hybrid profile, the public key and the signature, both
/// base64url without padding.
/// </summary>
public static class RegistryClaimEnvelope
{
    public static JsonObject BuildProof(byte[] publicKey, byte[] signature) => new()
    {
        ["algorithm"] = SigningProfiles.HybridEd25519MlDsa65.Algorithm,
        ["parameter_set"] = SigningProfiles.HybridEd25519MlDsa65.ParameterSet,
        ["public_key"] = Base64Url.EncodeToString(publicKey),
        ["signature"] = Base64Url.EncodeToString(signature),
    };
}
