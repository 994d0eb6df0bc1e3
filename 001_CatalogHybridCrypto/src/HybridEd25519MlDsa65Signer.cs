/*
 * Produces a hybrid signature from a combined seed. The first 32 bytes sign the message with
 * Ed25519, the remaining bytes sign it with ML-DSA-65, and the two signatures are concatenated.
 * The output layout matches the offsets the hybrid verifier splits on.
 */
using System.Security.Cryptography;

namespace Catalog.HybridCrypto;

public sealed class HybridEd25519MlDsa65Signer : ISigner
{
    public const int CombinedSignatureSize =
        Ed25519SignatureSize + MlDsaSignatureVerifier.SignatureSize; // 3373
    public const int CombinedSeedSize =
        Ed25519SeedSize + MlDsaSignatureVerifier.PrivateSeedSize; // 64

    internal const int Ed25519SeedSize = 32;
    internal const int Ed25519SignatureSize = 64;

    private readonly Ed25519Signer _ed25519;
    private readonly MlDsaSigner _mlDsa;

    public HybridEd25519MlDsa65Signer()
        : this(new Ed25519Signer(), new MlDsaSigner())
    {
    }

    internal HybridEd25519MlDsa65Signer(Ed25519Signer ed25519, MlDsaSigner mlDsa)
    {
        _ed25519 = ed25519;
        _mlDsa = mlDsa;
    }

    public byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateKey, SigningProfile profile)
    {
        if (profile != SigningProfiles.HybridEd25519MlDsa65)
            throw new UnsupportedProfileException(profile);

        // A seed of any other length throws rather than being truncated or padded.
        if (privateKey.Length != CombinedSeedSize)
            throw new CryptographicException(
                $"Hybrid private seed length {privateKey.Length} does not match " +
                $"the {CombinedSeedSize}-byte combined seed size " +
                $"(32 B Ed25519 || 32 B ML-DSA-65).");

        var ed25519Sig = _ed25519.Sign(message, privateKey[..Ed25519SeedSize], SigningProfiles.Ed25519);
        var mlDsaSig = _mlDsa.Sign(
            message,
            privateKey[Ed25519SeedSize..],
            SigningProfiles.MlDsa65);

        // The buffer is sized from constants, so each sub-signature must match its constant length
        // for both copies to fit.
        var combined = new byte[CombinedSignatureSize];
        ed25519Sig.CopyTo(combined, 0);
        mlDsaSig.CopyTo(combined, ed25519Sig.Length);

        return combined;
    }
}
