/*
 * Checks a hybrid signature by cutting key and signature at fixed offsets. The first 32 key bytes
 * and first 64 signature bytes go to the Ed25519 verifier, and the remainder of each goes to the
 * ML-DSA verifier. An unexpected profile throws, while a key or signature of the wrong total
 * length just returns false.
 */
namespace Catalog.HybridCrypto;

public sealed class HybridEd25519MlDsa65SignatureVerifier : ISignatureVerifier
{
    public const int CombinedPublicKeySize = Ed25519PublicKeySize + MlDsaSignatureVerifier.PublicKeySize;
    public const int CombinedSignatureSize =
        HybridEd25519MlDsa65Signer.Ed25519SignatureSize + MlDsaSignatureVerifier.SignatureSize;

    internal const int Ed25519PublicKeySize = 32;
    internal const int Ed25519SignatureSize = 64;

    private readonly Ed25519SignatureVerifier _ed25519;
    private readonly MlDsaSignatureVerifier _mlDsa;

    public HybridEd25519MlDsa65SignatureVerifier()
        : this(new Ed25519SignatureVerifier(), new MlDsaSignatureVerifier())
    {
    }

    /// <summary>
    /// This constructor lets callers inside the assembly supply the two single-algorithm verifiers.
    /// </summary>
    internal HybridEd25519MlDsa65SignatureVerifier(Ed25519SignatureVerifier ed25519, MlDsaSignatureVerifier mlDsa)
    {
        _ed25519 = ed25519;
        _mlDsa = mlDsa;
    }

    public bool Verify(
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey,
        SigningProfile profile)
    {
        if (profile != SigningProfiles.HybridEd25519MlDsa65)
            throw new UnsupportedProfileException(profile);

        if (publicKey.Length != CombinedPublicKeySize)
            return false;
        if (signature.Length != CombinedSignatureSize)
            return false;

        var ed25519OK = _ed25519.Verify(
            message,
            signature[..HybridEd25519MlDsa65Signer.Ed25519SignatureSize],
            publicKey[..Ed25519PublicKeySize],
            SigningProfiles.Ed25519);

        var mlDsaOK = _mlDsa.Verify(
            message,
            signature[HybridEd25519MlDsa65Signer.Ed25519SignatureSize..],
            publicKey[Ed25519PublicKeySize..],
            SigningProfiles.MlDsa65);

        // The non-short-circuit & runs both verifications even when Ed25519 fails, and the result
        // is true only when both succeed.
        return ed25519OK & mlDsaOK;
    }
}
