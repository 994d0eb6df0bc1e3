/*
 * String names for signature algorithm families, including a hybrid of Ed25519 and ML-DSA.
 */
namespace Catalog.HybridCrypto;

public static class SigningAlgorithms
{
    public const string MlDsa = "ML-DSA";
    public const string SlhDsa = "SLH-DSA";
    public const string Ed25519 = "Ed25519";
    public const string HybridEd25519MlDsa = "Hybrid-Ed25519-MLDsa";
}
