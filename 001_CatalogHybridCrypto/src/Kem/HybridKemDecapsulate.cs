/*
 * Recovers a payload sealed in a hybrid envelope. It checks the recipient key and the size of
 * every envelope field, runs X25519 agreement with the sender's ephemeral key and ML-KEM-1024
 * decapsulation of the post-quantum ciphertext, then joins the two shared secrets. HKDF-SHA512
 * derives an AES-GCM key from them, using the envelope salt and the caller's info. The payload is
 * then decrypted and authenticated against the caller's aad. The intermediate secrets are zeroed
 * once the key exists, and the key itself is zeroed whether decryption succeeds or throws.
 */
#nullable enable

using System;
using System.Security.Cryptography;
using NSec.Cryptography;

namespace Catalog.HybridCrypto.Kem;

/// <summary>
/// Hybrid X25519 + ML-KEM-1024 decapsulation with HKDF-SHA512 key derivation
/// and AES-GCM payload decryption.
/// </summary>
public static class HybridKemDecapsulate
{
    /// <summary>
    /// Decapsulate a hybrid KEM envelope using the recipient's private key.
    /// </summary>
    public static byte[] Decapsulate(
        ReadOnlySpan<byte> recipientPrivateKey,
        HybridKemEnvelope envelope,
        ReadOnlySpan<byte> info,
        ReadOnlySpan<byte> aad)
    {
        // The combined key is the X25519 private key followed by the ML-KEM-1024 decapsulation
        // key; any other total length throws ArgumentException.
        if (recipientPrivateKey.Length != HybridKemSizes.CombinedPrivateKeySize)
        {
            throw new ArgumentException(
                $"Recipient private key must be {HybridKemSizes.CombinedPrivateKeySize} bytes " +
                $"(x25519_sk({HybridKemSizes.ClassicalPrivateKeySize}) || " +
                $"mlkem1024_dk({HybridKemSizes.PqPrivateKeySize})), " +
                $"got {recipientPrivateKey.Length}.",
                nameof(recipientPrivateKey));
        }

        if (envelope == null)
        {
            throw new ArgumentNullException(nameof(envelope));
        }

        if (envelope.ClassicalEphemeralPk.Length != HybridKemSizes.ClassicalPublicKeySize)
        {
            throw new ArgumentException(
                $"Envelope.ClassicalEphemeralPk must be {HybridKemSizes.ClassicalPublicKeySize} bytes.",
                nameof(envelope));
        }

        if (envelope.PqCiphertext.Length != HybridKemSizes.PqCiphertextSize)
        {
            throw new ArgumentException(
                $"Envelope.PqCiphertext must be {HybridKemSizes.PqCiphertextSize} bytes.",
                nameof(envelope));
        }

        if (envelope.KdfSalt.Length != HybridKemSizes.KdfSaltSize)
        {
            throw new ArgumentException(
                $"Envelope.KdfSalt must be {HybridKemSizes.KdfSaltSize} bytes.",
                nameof(envelope));
        }

        if (envelope.AeadNonce.Length != HybridKemSizes.AeadNonceSize)
        {
            throw new ArgumentException(
                $"Envelope.AeadNonce must be {HybridKemSizes.AeadNonceSize} bytes.",
                nameof(envelope));
        }

        // The last AeadTagSize bytes hold the GCM tag, so a shorter buffer cannot be split; a
        // buffer of exactly the tag size yields an empty plaintext.
        if (envelope.AeadCiphertext.Length < HybridKemSizes.AeadTagSize)
        {
            throw new ArgumentException(
                $"Envelope.AeadCiphertext must be at least {HybridKemSizes.AeadTagSize} bytes (AES-GCM tag).",
                nameof(envelope));
        }

        var recipientX25519Sk = recipientPrivateKey.Slice(0, HybridKemSizes.ClassicalPrivateKeySize);
        var recipientMlKemDk = recipientPrivateKey.Slice(
            HybridKemSizes.ClassicalPrivateKeySize,
            HybridKemSizes.PqPrivateKeySize);

        using var recipientX = Key.Import(
            KeyAgreementAlgorithm.X25519,
            recipientX25519Sk,
            KeyBlobFormat.RawPrivateKey,
            new KeyCreationParameters
            {
            });

        var ephemeralX25519Pk = PublicKey.Import(
            KeyAgreementAlgorithm.X25519,
            envelope.ClassicalEphemeralPk,
            KeyBlobFormat.RawPublicKey);

        // A null agreement result becomes a CryptographicException. The secret is made exportable
        // so its raw bytes can feed the KDF.
        using var sharedX = KeyAgreementAlgorithm.X25519.Agree(
            recipientX,
            ephemeralX25519Pk,
            new SharedSecretCreationParameters
            {
                ExportPolicy = KeyExportPolicies.AllowPlaintextExport
            }) ?? throw new CryptographicException("X25519 key agreement failed");

        var sharedXExport = sharedX.Export(SharedSecretBlobFormat.RawSharedSecret);

        using var decapsulationKey = MLKem.ImportDecapsulationKey(
            MLKemAlgorithm.MLKem1024,
            recipientMlKemDk);

        var pqSs = new byte[HybridKemSizes.PqSharedSecretSize];
        decapsulationKey.Decapsulate(envelope.PqCiphertext, pqSs);

        // The input key material is the X25519 secret followed by the ML-KEM secret. Swapping the
        // order gives a different key, so the order is fixed.
        var ikm = new byte[sharedXExport.Length + pqSs.Length];
        sharedXExport.CopyTo(ikm, 0);
        pqSs.CopyTo(ikm, sharedXExport.Length);

        var aeadKey = new byte[HybridKemSizes.CombinedSecretSize];
        // HKDF fills aeadKey with CombinedSecretSize bytes. A different salt or info yields a
        // different key, and decryption then fails on the tag.
        HKDF.DeriveKey(
            hashAlgorithmName: HashAlgorithmName.SHA512,
            ikm: ikm.AsSpan(),
            output: aeadKey.AsSpan(),
            salt: envelope.KdfSalt.AsSpan(),
            info: info);

        // The raw secrets are wiped once the AES key is derived, since only aeadKey is needed from
        // here on.
        CryptographicOperations.ZeroMemory(ikm.AsSpan());
        CryptographicOperations.ZeroMemory(sharedXExport.AsSpan());
        CryptographicOperations.ZeroMemory(pqSs.AsSpan());

        try
        {
            // The ciphertext is the body followed by the tag. For an AeadCiphertext of tag size
            // plus 10 bytes, plaintextLength is 10: bytes 0 to 9 are decrypted and the remaining
            // bytes are the tag.
            var plaintextLength = envelope.AeadCiphertext.Length - HybridKemSizes.AeadTagSize;
            var plaintext = new byte[plaintextLength];

            using var aesGcm = new AesGcm(aeadKey, HybridKemSizes.AeadTagSize);
            // Decrypt checks the tag before returning; a mismatch throws a CryptographicException,
            // which propagates to the caller.
            aesGcm.Decrypt(
                nonce: envelope.AeadNonce.AsSpan(),
                ciphertext: envelope.AeadCiphertext.AsSpan(0, plaintextLength),
                tag: envelope.AeadCiphertext.AsSpan(plaintextLength, HybridKemSizes.AeadTagSize),
                plaintext: plaintext.AsSpan(),
                associatedData: aad);

            return plaintext;
        }
        finally
        {
            // Runs after both successful and failed decryption, so the derived key bytes are
            // cleared however the call ends.
            CryptographicOperations.ZeroMemory(aeadKey.AsSpan());
        }
    }
}
