namespace Catalog.HybridCrypto.Kem;

/// <summary>
/// Parsed view of a hybrid-KEM artefact: the components the caller
/// transports alongside the AES-GCM ciphertext. Each field is in raw binary
/// bytes — Base64 / hex / multibase encoding is the caller’s choice.
/// </summary>
/// <param name="ClassicalEphemeralPk">
/// Sender’s ephemeral X25519 public key (32 bytes).
/// </param>
/// <param name="PqCiphertext">
/// ML-KEM-1024 ciphertext (1568 bytes).
/// </param>
/// <param name="KdfSalt">
/// Per-operation 32-byte random salt that diversifies the KDF output.
/// </param>
/// <param name="AeadNonce">
/// AES-GCM 12-byte nonce.
/// </param>
/// <param name="AeadCiphertext">
/// AES-GCM ciphertext + 16-byte authentication tag. The slot is
/// variable-length so the same primitive supports different wrap-key sizes.
/// </param>
public sealed record HybridKemEnvelope(
    byte[] ClassicalEphemeralPk,
    byte[] PqCiphertext,
    byte[] KdfSalt,
    byte[] AeadNonce,
    byte[] AeadCiphertext);
