/*
 * Contract for hashing a byte span, as raw bytes or hex text.
 */
namespace Catalog.HybridCrypto;

public interface IDigestComputer
{
    byte[] ComputeDigest(ReadOnlySpan<byte> data);
    string ComputeDigestHex(ReadOnlySpan<byte> data);
}
