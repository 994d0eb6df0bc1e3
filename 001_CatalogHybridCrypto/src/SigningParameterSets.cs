/*
 * String identifiers for concrete signature parameter sets, refining the algorithm family names
 * with a security level or hash variant.
 */
namespace Catalog.HybridCrypto;

public static class SigningParameterSets
{
    public const string MlDsa44 = "ML-DSA-44";
    public const string MlDsa65 = "ML-DSA-65";
    public const string MlDsa87 = "ML-DSA-87";
    public const string SlhDsaSha2_128s = "SLH-DSA-SHA2-128s";
    public const string SlhDsaSha2_128f = "SLH-DSA-SHA2-128f";
    public const string SlhDsaSha2_192s = "SLH-DSA-SHA2-192s";
    public const string SlhDsaShake128s = "SLH-DSA-SHAKE-128s";
    public const string SlhDsaShake128f = "SLH-DSA-SHAKE-128f";
    /// <summary>
    /// Shares its value with SigningAlgorithms.Ed25519.
    /// </summary>
    public const string Ed25519 = "Ed25519";
    /// <summary>
    /// Pairs Ed25519 with the ML-DSA-65 level.
    /// </summary>
    public const string HybridEd25519MlDsa65 = "Hybrid-Ed25519-MLDsa65";
}
