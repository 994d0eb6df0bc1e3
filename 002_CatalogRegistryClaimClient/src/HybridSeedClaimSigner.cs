using Catalog.HybridCrypto;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// <see cref="IRegistryClaimSigner"/> over hybrid Ed25519+ML-DSA-65
/// signing material: a 64-byte combined seed and a 1984-byte combined
/// public key. Sign delegates to <see cref="HybridEd25519MlDsa65Signer"/>.
/// </summary>
public sealed class HybridSeedClaimSigner : IRegistryClaimSigner
{
    /// <summary>
    /// One signer instance is shared by every HybridSeedClaimSigner.
    /// </summary>
    private static readonly HybridEd25519MlDsa65Signer Signer = new();

    private readonly byte[] _combinedSeed;

    /// <exception cref="ArgumentException">
    /// Thrown if <paramref name="combinedPublicKey"/> is not 1984 bytes
    /// or <paramref name="combinedSeed"/> is not 64 bytes.
    /// </exception>
    public HybridSeedClaimSigner(byte[] combinedPublicKey, byte[] combinedSeed)
    {
        if (combinedPublicKey is null || combinedPublicKey.Length != 1984)
            throw new ArgumentException(
                $"Combined public key must be {1984} bytes.",
                nameof(combinedPublicKey));
        if (combinedSeed is null || combinedSeed.Length != 64)
            throw new ArgumentException(
                $"Combined seed must be {64} bytes.",
                nameof(combinedSeed));

        // Both arrays are kept as passed, not copied. Later changes by the caller alter the key
        // and the seed used for signing.
        CombinedPublicKey = combinedPublicKey;
        _combinedSeed = combinedSeed;
    }

    public byte[] CombinedPublicKey { get; }

    /// <summary>
    /// Signing always uses the HybridEd25519MlDsa65 profile with the 64-byte seed.
    /// </summary>
    public byte[] Sign(ReadOnlySpan<byte> message) =>
        Signer.Sign(message, _combinedSeed, SigningProfiles.HybridEd25519MlDsa65);
}
