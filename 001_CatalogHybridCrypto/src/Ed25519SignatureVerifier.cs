/*
 * Checks an Ed25519 signature for the Ed25519 profile only. A wrong profile throws, while
 * wrong-length keys or signatures and key-import or verification failures all return false, so
 * callers get one boolean for every malformed input.
 */
#nullable enable

using NSec.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// Ed25519 signature verifier using NSec.Cryptography (libsodium).
/// </summary>
public sealed class Ed25519SignatureVerifier : ISignatureVerifier
{
    private const int Ed25519PublicKeySize = 32;
    private const int Ed25519SignatureSize = 64;

    /// <inheritdoc />
    public bool Verify(
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> publicKey,
        SigningProfile profile)
    {
        if (profile != SigningProfiles.Ed25519)
        {
            throw new UnsupportedProfileException(profile);
        }
        
        // Lengths are checked before import, so short or long buffers return false without
        // reaching NSec.
        if (publicKey.Length != Ed25519PublicKeySize)
        {
            return false;
        }
        
        if (signature.Length != Ed25519SignatureSize)
        {
            return false;
        }

        try
        {
            // Takes the raw 32-byte key blob; a key that cannot be parsed throws and is mapped to
            // false below.
            var key = PublicKey.Import(SignatureAlgorithm.Ed25519, publicKey, KeyBlobFormat.RawPublicKey);
            return SignatureAlgorithm.Ed25519.Verify(key, message, signature);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
}
