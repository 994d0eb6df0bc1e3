using System.Security.Cryptography;

using NSec.Cryptography;

namespace Catalog.HybridCrypto.Kem;

/// <summary>
/// Stateless encapsulation logic: wraps an X25519 ECDH key-agreement and an
/// ML-KEM-1024 encapsulation into one combined shared secret, then derives a
/// single 32-byte AES-256 key from it via HKDF-SHA512 and AEAD-encrypts.
/// </summary>
public static class HybridKemEncapsulate
{
    /// <param name="recipientPublicKey">
    /// 1600 bytes: x25519_pk(32) || mlkem1024_ek(1568).
    /// </param>
    /// <param name="plaintext">The CEK bytes to wrap.</param>
    /// <param name="info">
    /// HKDF info/context string; the unwrap side must use the same value.
    /// </param>
    /// <param name="aad">
    /// Additional Authenticated Data bound to the AES-GCM ciphertext.
    /// </param>
    public static HybridKemEnvelope Encapsulate(
        ReadOnlySpan<byte> recipientPublicKey,
        ReadOnlySpan<byte> plaintext,
        ReadOnlySpan<byte> info,
        ReadOnlySpan<byte> aad)
    {
        // The split below relies on exactly 32 + 1568 = 1600 bytes.
        if (recipientPublicKey.Length != HybridKemSizes.CombinedPublicKeySize)
            throw new ArgumentException(
                $"Recipient public key must be {HybridKemSizes.CombinedPublicKeySize} bytes " +
                $"(x25519_pk(32) || mlkem1024_ek(1568)), got {recipientPublicKey.Length}.",
                nameof(recipientPublicKey));

        var recipientX25519 = recipientPublicKey[..HybridKemSizes.ClassicalPublicKeySize];
        var recipientMlKemEk = recipientPublicKey[HybridKemSizes.ClassicalPublicKeySize..];

        // X25519 ephemeral + ECDH.
        using var ephemeral = Key.Create(
            KeyAgreementAlgorithm.X25519,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });

        // A fresh ephemeral key is made per call. Its raw public key goes into the envelope so the
        // recipient can repeat the agreement.
        var ephemeralPub = ephemeral.PublicKey.Export(KeyBlobFormat.RawPublicKey);

        var recipientPub = PublicKey.Import(KeyAgreementAlgorithm.X25519, recipientX25519, KeyBlobFormat.RawPublicKey);
        // NSec returns null when the agreement fails. That case becomes an exception so no key is
        // derived without an X25519 secret.
        using var x25519Shared = KeyAgreementAlgorithm.X25519.Agree(
            ephemeral,
            recipientPub,
            new SharedSecretCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport })
            ?? throw new CryptographicException("X25519 key agreement failed");

        var x25519SharedBytes = x25519Shared.Export(SharedSecretBlobFormat.RawSharedSecret);

        // ML-KEM-1024 encapsulation (FIPS 203).
        using var mlKem = MLKem.ImportEncapsulationKey(MLKemAlgorithm.MLKem1024, recipientMlKemEk);
        mlKem.Encapsulate(out var mlKemCiphertext, out var mlKemShared);

        // Combined secret: X25519_SS || ML-KEM_SS.
        var combined = new byte[x25519SharedBytes.Length + mlKemShared.Length];
        x25519SharedBytes.CopyTo(combined, 0);
        // The order X25519 then ML-KEM is part of the HKDF input, and unwrapping must concatenate
        // the secrets the same way.
        mlKemShared.CopyTo(combined, x25519SharedBytes.Length);

        // The salt is stored in the envelope and must be passed to HKDF again on unwrap.
        var salt = RandomNumberGenerator.GetBytes(32);
        // The key lives on the stack so the finally block can wipe it.
        Span<byte> aesKey = stackalloc byte[32];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA512,
            combined,
            aesKey,
            salt,
            info);

        // The input secrets are wiped once HKDF has used them, leaving only aesKey to clear.
        CryptographicOperations.ZeroMemory(combined);
        CryptographicOperations.ZeroMemory(x25519SharedBytes);
        CryptographicOperations.ZeroMemory(mlKemShared);

        try
        {
            var nonce = RandomNumberGenerator.GetBytes(HybridKemSizes.AeadNonceSize);
            // The buffer holds the ciphertext followed by the tag. For example, a 32-byte CEK
            // gives 32 + AesGcmTagSize bytes.
            var ciphertextWithTag = new byte[plaintext.Length + HybridKemSizes.AeadTagSize];

            using var aesGcm = new AesGcm(aesKey, HybridKemSizes.AeadTagSize);
            aesGcm.Encrypt(
                nonce,
                plaintext,
                ciphertextWithTag.AsSpan(0, plaintext.Length),
                ciphertextWithTag.AsSpan(plaintext.Length, HybridKemSizes.AeadTagSize),
                aad);

            // Info and aad are not stored, so the caller must supply them again to unwrap.
            return new HybridKemEnvelope(
                ClassicalEphemeralPk: ephemeralPub,
                PqCiphertext: mlKemCiphertext,
                KdfSalt: salt,
                AeadNonce: nonce,
                AeadCiphertext: ciphertextWithTag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(aesKey);
        }
    }
}
