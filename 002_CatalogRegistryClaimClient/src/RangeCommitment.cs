using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// Injectable CSPRNG for salt generation. Production code uses
/// <see cref="CryptoRandomSource.Instance"/> (backed by
/// <see cref="RandomNumberGenerator"/>); tests can supply a deterministic
/// fake.
/// </summary>
public interface IRandomSource
{
    /// <summary>Fill <paramref name="destination"/> with cryptographically secure random bytes.</summary>
    void NextBytes(Span<byte> destination);
}

/// <summary>
/// Default <see cref="IRandomSource"/> backed by <see cref="RandomNumberGenerator"/>.
/// Thread-safe and stateless — callers should reuse <see cref="Instance"/> rather
/// than constructing fresh instances.
/// </summary>
public sealed class CryptoRandomSource : IRandomSource
{
    /// <summary>
    /// This is a static readonly field, so every caller resolving Instance shares one object, with
    /// nothing to dispose.
    /// </summary>
    public static readonly CryptoRandomSource Instance = new();
    /// <summary>
    /// Every byte of the span is overwritten with fresh random data; a zero-length span is left
    /// untouched.
    /// </summary>
    public void NextBytes(Span<byte> destination)
        => RandomNumberGenerator.Fill(destination);
}

/// <summary>
/// One committed asset in a transaction: its integer index and leaf kind.
/// </summary>
public sealed record RangeCommitmentEntry(long AssetInteger, string Kind);

/// <summary>
/// One element of a Merkle path from a leaf to the root.
/// <c>H</c> is the sibling hash (lowercase hex); <c>Side</c> indicates on
/// which side of the accumulator the sibling is placed (<c>"left"</c> or
/// <c>"right"</c>).
/// </summary>
public sealed record PathEntry(
    [property: JsonPropertyName("h")] string H,
    [property: JsonPropertyName("side")] string Side);

/// <summary>
/// Opening material for one committed asset: its integer index, leaf kind,
/// salt (hex) and the Merkle path to the commitment root.
/// </summary>
public sealed record RangeCommitmentOpening(
    long AssetInteger,
    string Kind,
    string SaltHex,
    IReadOnlyList<PathEntry>? Path);
