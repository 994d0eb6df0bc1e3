/*
 * Produces an Ed25519 signature over the message from a raw 32-byte seed. It first checks that the
 * profile is Ed25519 and that the seed length is exact; a wrong profile throws
 * UnsupportedProfileException and a wrong length throws CryptographicException.
 */
#nullable enable

using System.Security.Cryptography;
using NSec.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// Deterministic Ed25519 signer using NSec.Cryptography (libsodium).
/// Produces 64-byte signatures per RFC 8032 §5.1.6 from the
/// 32-byte private key seed.
/// </summary>
public sealed class Ed25519Signer : ISigner
{
    private const int Ed25519SeedSize = 32;

    /// <inheritdoc />
    public byte[] Sign(ReadOnlySpan<byte> message, ReadOnlySpan<byte> privateKey, SigningProfile profile)
    {
        if (profile != SigningProfiles.Ed25519)
        {
            throw new UnsupportedProfileException(profile);
        }
        
        if (privateKey.Length != Ed25519SeedSize)
        {
            throw new CryptographicException(
                $"Ed25519 private seed length {privateKey.Length} does not match " +
                $"the {Ed25519SeedSize}-byte seed size required by RFC 8032.");
        }

        // The using disposes the imported key as soon as the signature is returned.
        using var key = Key.Import(SignatureAlgorithm.Ed25519, privateKey, KeyBlobFormat.RawPrivateKey);
        return SignatureAlgorithm.Ed25519.Sign(key, message);
    }
}
