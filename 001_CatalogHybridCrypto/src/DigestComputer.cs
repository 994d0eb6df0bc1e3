#nullable enable

using System.Security.Cryptography;

namespace Catalog.HybridCrypto;

/// <summary>
/// SHA-512 digest computer using .NET's hardware-accelerated implementation.
/// </summary>
public class DigestComputer : IDigestComputer
{
    /// <summary>
    /// Compute the SHA-512 digest of the given data.
    /// Uses SHA512.HashData for hardware acceleration where available.
    /// </summary>
    public byte[] ComputeDigest(ReadOnlySpan<byte> data)
    {
        // SHA-512 always yields 64 bytes, for any input including an empty span.
        return SHA512.HashData(data);
    }

    /// <summary>
    /// Compute the SHA-512 digest as a lowercase hex string.
    /// </summary>
    public string ComputeDigestHex(ReadOnlySpan<byte> data)
    {
        var hash = SHA512.HashData(data);
        // 64 bytes become 128 hex characters, lowercased so that string comparisons with stored
        // digests match.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
