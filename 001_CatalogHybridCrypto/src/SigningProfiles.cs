#nullable enable

namespace Catalog.HybridCrypto;

/// <summary>
/// Signing profile identifiers for hybrid cryptography.
/// Covers Ed25519, NIST-standardized ML-DSA parameter sets, SLH-DSA
/// and the hybrid Ed25519 + ML-DSA-65 profile.
/// </summary>
public static class SigningProfiles
{
    /// <summary>
    /// Ed25519 signature profile.
    /// </summary>
    public static readonly SigningProfile Ed25519 = new("Ed25519", "Ed25519");
    
    /// <summary>
    /// ML-DSA-44: NIST FIPS 204 security level 2.
    /// Post-quantum lattice-based signature scheme.
    /// </summary>
    public static readonly SigningProfile MlDsa44 = new("ML-DSA", "ML-DSA-44");
    
    /// <summary>
    /// ML-DSA-65: NIST FIPS 204 security level 3.
    /// </summary>
    public static readonly SigningProfile MlDsa65 = new("ML-DSA", "ML-DSA-65");
    
    /// <summary>
    /// ML-DSA-87: NIST FIPS 204 security level 5.
    /// Highest security level, larger signatures.
    /// </summary>
    public static readonly SigningProfile MlDsa87 = new("ML-DSA", "ML-DSA-87");
    
    /// <summary>
    /// SLH-DSA-SHA2-128s: NIST FIPS 205 hash-based signature scheme.
    /// </summary>
    public static readonly SigningProfile SlhDsaSha2_128s = new("SLH-DSA", "SLH-DSA-SHA2-128s");

    /// <summary>
    /// Hybrid: Ed25519 + ML-DSA-65. Both components derive from a single
    /// 64-byte combined seed (ed_seed(32) || mldsa_seed(32)).
    /// </summary>
    public static readonly SigningProfile HybridEd25519MlDsa65 = new(
        "Hybrid-Ed25519-MLDsa",
        "Hybrid-Ed25519-MLDsa65");
}
