namespace Catalog.HybridCrypto.Kem;

/// <summary>
/// Byte-length constants for hybrid KEM operations on the Catalog file-format wire.
/// </summary>
public static class HybridKemSizes
{
    /// <summary>Standalone X25519 public key length on the wire (32 bytes per RFC 7748).</summary>
    public const int ClassicalPublicKeySize = 32;

    /// <summary>Standalone X25519 private key length (32 bytes per RFC 7748).</summary>
    public const int ClassicalPrivateKeySize = 32;

    /// <summary>
    /// Standalone ML-KEM-1024 public key length on the wire.
    /// </summary>
    public const int PqPublicKeySize = 1568;

    /// <summary>
    /// Standalone ML-KEM-1024 private (decapsulation) key length.
    /// </summary>
    public const int PqPrivateKeySize = 3168;

    /// <summary>
    /// ML-KEM-1024 ciphertext length on the wire (1568 bytes).
    /// </summary>
    public const int PqCiphertextSize = 1568;

    /// <summary>ML-KEM-1024 shared secret length (32 bytes, FIPS 203).</summary>
    public const int PqSharedSecretSize = 32;

    /// <summary>
    /// Combined hybrid public key on the wire — X25519 public || ML-KEM-1024 public.
    /// </summary>
    public const int CombinedPublicKeySize = ClassicalPublicKeySize + PqPublicKeySize;

    /// <summary>
    /// Combined hybrid private key on the wire — X25519 private (32 bytes) ||
    /// ML-KEM-1024 private (3168 bytes).
    /// </summary>
    public const int CombinedPrivateKeySize = ClassicalPrivateKeySize + PqPrivateKeySize;

    /// <summary>
    /// Per-operation KDF salt size — 32 bytes of random entropy.
    /// </summary>
    public const int KdfSaltSize = 32;

    /// <summary>Combined secret size is 32 bytes (256-bit KEK for AES-256-GCM).</summary>
    public const int CombinedSecretSize = 32;

    /// <summary>AES-GCM nonce size (12 bytes = 96 bits, NIST SP 800-38D).</summary>
    public const int AeadNonceSize = 12;

    /// <summary>AES-GCM authentication tag size (16 bytes = 128 bits, NIST SP 800-38D).</summary>
    public const int AeadTagSize = 16;
}
