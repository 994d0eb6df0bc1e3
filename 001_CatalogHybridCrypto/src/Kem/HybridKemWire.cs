using System.Buffers.Binary;

namespace Catalog.HybridCrypto.Kem;

/// <summary>
/// Canonical binary serialiser / parser for the hybrid-KEM blob
/// (ephemeral public key + PQ ciphertext + salt + nonce + wrapped key).
///
/// <code>
///   offset  size    field
///   ──────  ──────  ─────────────────────────────────────
///        0       1  hybrid_envelope_version = 1
///        1    32    ephemeral X25519 public key (raw)
///       33  1568    ML-KEM-1024 ciphertext
///     1601    32    KDF salt
///     1633    12    AES-GCM nonce
///     1645   16..   AES-GCM ciphertext + 16-byte tag
///
///   HeaderSize = 1645 bytes.
///   Minimum total length = 1645 + 16 = 1661 bytes (empty ciphertext case).
///   With a 32-byte wrapped key plus the 16-byte tag the total is 1693 bytes.
/// </code>
///
/// <para>
/// <b>Reliability:</b> parsing is length-deterministic — every offset is a
/// compile-time constant and the trailing-bytes case is the only
/// variable-length segment.
/// </para>
/// </summary>
public static class HybridKemWire
{
    /// <summary>
    /// Wire-format version byte. v1 is the only version this primitive emits
    /// and accepts.
    /// </summary>
    public const byte Version = 1;

    /// <summary>
    /// Bytes of non-ciphertext header (version + ephemeral + ct_pq + salt + nonce).
    /// </summary>
    public const int HeaderSize = 1 + 32 + 1568 + 32 + 12;

    /// <summary>
    /// Offsets repeat the sizes as literals: 1 + 32 = 33, 33 + 1568 = 1601, 1601 + 32 = 1633.
    /// Changing a HybridKemSizes value needs these updated too.
    /// </summary>
    private const int EpkOffset = 1;
    private const int CtPqOffset = 1 + 32;
    private const int SaltOffset = 1 + 32 + 1568;
    private const int NonceOffset = 1 + 32 + 1568 + 32;

    /// <summary>
    /// Serialise a <see cref="HybridKemEnvelope"/> into its canonical
    /// binary blob.
    ///
    /// Reliability:
    ///   No loops, no searches. Allocates one new byte[] of size
    ///   <see cref="HeaderSize"/> + AeadCiphertext.Length. Every component
    ///   length is checked before copying.
    ///
    /// Reusability:
    ///   Pure function (deterministic for a given envelope).
    ///
    /// Scaling:
    ///   O(N) where N = HeaderSize + |AeadCiphertext|.
    /// </summary>
    public static byte[] Write(HybridKemEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        RequireLength(envelope.ClassicalEphemeralPk, HybridKemSizes.ClassicalPublicKeySize, nameof(envelope.ClassicalEphemeralPk));
        RequireLength(envelope.PqCiphertext, HybridKemSizes.PqCiphertextSize, nameof(envelope.PqCiphertext));
        RequireLength(envelope.KdfSalt, HybridKemSizes.KdfSaltSize, nameof(envelope.KdfSalt));
        RequireLength(envelope.AeadNonce, HybridKemSizes.AeadNonceSize, nameof(envelope.AeadNonce));
        // The pattern rejects null and anything shorter than the tag; an empty plaintext still
        // carries 16 tag bytes, giving a 1661-byte blob.
        if (envelope.AeadCiphertext is not { Length: >= HybridKemSizes.AeadTagSize })
        {
            throw new ArgumentException(
                $"{nameof(envelope.AeadCiphertext)} must be at least {HybridKemSizes.AeadTagSize} bytes " +
                $"(the appended AES-GCM tag), got {envelope.AeadCiphertext?.Length.ToString() ?? "null"}.",
                nameof(envelope));
        }

        // Size is 1645 plus the ciphertext; a 32-byte key with its 16-byte tag makes 1645 + 48 =
        // 1693.
        var blob = new byte[HeaderSize + envelope.AeadCiphertext.Length];
        blob[0] = HybridKemWire.Version;
        envelope.ClassicalEphemeralPk.CopyTo(blob, EpkOffset);
        envelope.PqCiphertext.CopyTo(blob, CtPqOffset);
        envelope.KdfSalt.CopyTo(blob, SaltOffset);
        envelope.AeadNonce.CopyTo(blob, NonceOffset);
        // The ciphertext goes last because it is the only variable-length field; Parse takes
        // everything from HeaderSize to the end.
        envelope.AeadCiphertext.CopyTo(blob, HeaderSize);
        return blob;
    }

    /// <summary>
    /// Parse a hybrid-KEM binary blob into its component parts. Throws
    /// <see cref="ArgumentException"/> if the blob is shorter than the
    /// minimum (header + AES-GCM tag) or carries an unrecognised
    /// <see cref="Version"/> byte. Does NOT verify cryptographic
    /// contents.
    ///
    /// Reliability:
    ///   No loops, no searches. ReadOnlySpan slicing is constant-cost.
    ///
    /// Reusability:
    ///   Pure function. Same blob bytes → same envelope.
    ///
    /// Scaling:
    ///   Four fixed-offset slices + one slice for the ciphertext tail.
    /// </summary>
    public static HybridKemEnvelope Parse(ReadOnlySpan<byte> blob)
    {
        // Checked before reading blob[0], so an empty span throws ArgumentException here, and
        // every fixed slice below stays in range.
        if (blob.Length < HeaderSize + HybridKemSizes.AeadTagSize)
        {
            throw new ArgumentException(
                $"Hybrid-KEM blob must be at least {HeaderSize + HybridKemSizes.AeadTagSize} bytes " +
                $"(header + AES-GCM tag), got {blob.Length}.",
                nameof(blob));
        }
        // Only version 1 is accepted; any other byte is rejected before any slicing.
        if (blob[0] != Version)
        {
            throw new ArgumentException(
                $"Hybrid-KEM blob has unsupported version byte 0x{blob[0]:x2} (expected 0x{Version:x2}).",
                nameof(blob));
        }

        // ToArray copies each slice, so the envelope does not share memory with the caller's span.
        return new HybridKemEnvelope(
            ClassicalEphemeralPk: blob.Slice(EpkOffset, HybridKemSizes.ClassicalPublicKeySize).ToArray(),
            PqCiphertext: blob.Slice(CtPqOffset, HybridKemSizes.PqCiphertextSize).ToArray(),
            KdfSalt: blob.Slice(SaltOffset, HybridKemSizes.KdfSaltSize).ToArray(),
            AeadNonce: blob.Slice(NonceOffset, HybridKemSizes.AeadNonceSize).ToArray(),
            AeadCiphertext: blob[HeaderSize..].ToArray());
    }

    private static void RequireLength(byte[] component, int expected, string name)
    {
        // The exception names the component, not the envelope parameter, so the caller sees which
        // field was wrong.
        if (component is null || component.Length != expected)
        {
            throw new ArgumentException(
                $"{name} must be exactly {expected} bytes, got {component?.Length.ToString() ?? "null"}.",
                name);
        }
    }

    /// <summary>
    /// Try-parse form of <see cref="Parse(ReadOnlySpan{byte})"/> that
    /// returns the envelope on success and false on any malformed input,
    /// without exception-driven control flow.
    /// </summary>
    public static bool TryParse(
        ReadOnlySpan<byte> blob,
        out HybridKemEnvelope? envelope)
    {
        // Envelope stays null on every false return.
        envelope = null;
        // These checks mirror Parse; keep both in step so the two accept the same blobs.
        if (blob.Length < HeaderSize + HybridKemSizes.AeadTagSize)
        {
            return false;
        }
        if (blob[0] != Version)
        {
            return false;
        }

        var epk = blob.Slice(EpkOffset, HybridKemSizes.ClassicalPublicKeySize).ToArray();
        var ctPq = blob.Slice(CtPqOffset, HybridKemSizes.PqCiphertextSize).ToArray();
        var salt = blob.Slice(SaltOffset, HybridKemSizes.KdfSaltSize).ToArray();
        var nonce = blob.Slice(NonceOffset, HybridKemSizes.AeadNonceSize).ToArray();
        var ct = blob[HeaderSize..].ToArray();

        envelope = new HybridKemEnvelope(epk, ctPq, salt, nonce, ct);
        return true;
    }
}
