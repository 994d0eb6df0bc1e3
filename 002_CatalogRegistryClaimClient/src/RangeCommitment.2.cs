using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// The magnitude commitment a range-carrying claim carries and its
/// exclusion proofs open (policy decision D11): a binary Merkle tree of
/// <see cref="RangeCommitment.TreeWidth"/> leaves over SHA-512.
///
/// <para>Leaf (41 bytes plus the kind tag): <c>0x00</c> prefix, then the asset integer
/// (<c>uint64</c> big-endian), a trader-chosen 256-bit blinding salt, then the
/// UTF-8 kind tag (empty in a price tree). Internal node (129 bytes):
/// <c>0x01</c> prefix, then the left then the right child.</para>
/// </summary>
public static class RangeCommitment
{
    /// <summary>Leaves per commitment and tree width W.</summary>
    public const int TreeWidth = 32;

    /// <summary>Root-to-leaf path length = leaf depth = log2(W).</summary>
    public const int PathLength = 5;

    /// <summary>Length in bytes of the per-leaf blinding salt (256-bit).</summary>
    public const int SaltByteLength = 32;

    /// <summary>Merkle node length in bytes (SHA-512 output).</summary>
    public const int HashByteLength = 64;

    /// <summary>Domain-separation prefix of a leaf.</summary>
    public const byte LeafPrefix = 0;

    /// <summary>Domain-separation prefix of an internal node.</summary>
    public const byte NodePrefix = 1;

    /// <summary>Version of the private-state document.</summary>
    private const int StateVersion = 1;

    /// <summary>
    /// Commits to <paramref name="entries"/> (one per distinct asset,
    /// 1..<see cref="TreeWidth"/> of them), with each leaf's salt drawn
    /// independently from <paramref name="random"/> (the CSPRNG in
    /// production; a deterministic source makes the tree reproducible).
    /// </summary>
    public static RangeCommitmentResult Build(
        IReadOnlyList<RangeCommitmentEntry> entries,
        IRandomSource? random = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
            throw new ArgumentException("A purchase commits at least one asset.", nameof(entries));
        if (entries.Count > TreeWidth)
        {
            throw new ArgumentException(
                $"A commitment covers at most {TreeWidth} assets; a larger purchase splits " +
                $"across multiple asset_purchase claims (D11). Got {entries.Count}.",
                nameof(entries));
        }

        var seen = new HashSet<long>(entries.Count);
        foreach (var entry in entries)
        {
            if (entry is null)
                throw new ArgumentException("Entries must not be null.", nameof(entries));
            if (entry.AssetInteger < 0L)
                throw new ArgumentException($"Asset integers are non-negative; got {entry.AssetInteger}.", nameof(entries));
            // A second leaf for the same asset integer is rejected even when the kinds differ,
            // since the set keys on the integer alone.
            if (!seen.Add(entry.AssetInteger))
                throw new ArgumentException($"Duplicate asset integer {entry.AssetInteger} in one commitment.", nameof(entries));
        }

        var rng = random ?? CryptoRandomSource.Instance;
        // Salts are drawn in entry order before any dummy or shuffle draw. A deterministic source
        // therefore only reproduces the same tree if this order of draws stays the same.
        var salts = new byte[entries.Count][];
        for (var i = 0; i < entries.Count; i++)
        {
            salts[i] = new byte[SaltByteLength];
            rng.NextBytes(salts[i]);
        }

        var dummyCount = TreeWidth - entries.Count;
        var dummies = new byte[dummyCount][];
        for (var i = 0; i < dummyCount; i++)
        {
            // Dummy leaves are stored as raw random 64-byte values in place of a leaf hash.
            // Because no preimage exists, a dummy slot can never be opened as an asset.
            dummies[i] = new byte[HashByteLength];
            rng.NextBytes(dummies[i]);
        }

        // Occupant tag of each of the W slots: a token < entries.Count is an
        // entry's index; a negative token -(j + 1) is dummy j. The placement is
        // a Fisher-Yates shuffle of the slots, so which entry sits at which leaf
        // carries no information short of an opening the exclusion proof
        // consumes.
        var occupant = new int[TreeWidth];
        for (var i = 0; i < entries.Count; i++)
            occupant[i] = i;
        for (var j = 0; j < dummyCount; j++)
            occupant[entries.Count + j] = -(j + 1);
        // Fisher-Yates runs down from the last slot, swapping each with a uniform index in [0, i].
        // A biased UniformBelow would skew the placement.
        for (var i = TreeWidth - 1; i >= 1; i--)
        {
            var swapTarget = (int)UniformBelow(rng, (uint)(i + 1));
            (occupant[i], occupant[swapTarget]) = (occupant[swapTarget], occupant[i]);
        }

        var leaves = new byte[TreeWidth][];
        var slotOfEntry = new int[entries.Count];
        var slotOfDummy = new int[dummyCount];
        for (var slot = 0; slot < TreeWidth; slot++)
        {
            var tag = occupant[slot];
            if (tag >= 0)
            {
                var entry = entries[tag];
                // A null Kind hashes the same as an empty kind tag, and the state records it as
                // "", so Rebuild reproduces the same leaf.
                leaves[slot] = ComputeLeaf(entry.AssetInteger, entry.Kind ?? "", salts[tag]);
                slotOfEntry[tag] = slot;
            }
            else
            {
                // Inverts the -(j + 1) encoding: tag -1 is dummy 0 and tag -32 is dummy 31.
                var dummyIndex = -tag - 1;
                leaves[slot] = dummies[dummyIndex];
                slotOfDummy[dummyIndex] = slot;
            }
        }

        var state = new PrivateStateDto(
            StateVersion,
            TreeWidth,
            entries.Select((entry, i) => new PrivateStateEntry(
                entry.AssetInteger,
                entry.Kind ?? "",
                Convert.ToHexStringLower(salts[i]),
                slotOfEntry[i])).ToList(),
            dummies.Select((hash, d) => new PrivateStateDummy(
                slotOfDummy[d],
                Convert.ToHexStringLower(hash))).ToList());

        return Assemble(leaves, state);
    }

    /// <summary>
    /// Rebuilds a <see cref="RangeCommitmentResult"/> from a private-state
    /// document: the Merkle tree is a pure function of the document's
    /// contents, so a holder of only the persisted state recreates the
    /// identical tree and its openings.
    /// </summary>
    public static RangeCommitmentResult Rebuild(string privateState)
    {
        if (string.IsNullOrWhiteSpace(privateState))
            throw new ArgumentException("Private state is empty.", nameof(privateState));

        PrivateStateDto? state;
        try
        {
            state = System.Text.Json.JsonSerializer.Deserialize<PrivateStateDto>(privateState);
        }
        catch (System.Text.Json.JsonException exception)
        {
            throw new ArgumentException("Private state is not valid JSON.", nameof(privateState), exception);
        }

        if (state is null)
            throw new ArgumentException("Private state is null.", nameof(privateState));
        if (state.Version != StateVersion)
            throw new ArgumentException($"Unsupported private-state version {state.Version} (expected {StateVersion}).", nameof(privateState));
        if (state.Width != TreeWidth)
            throw new ArgumentException($"Private state has tree width {state.Width}; this build commits to {TreeWidth}.", nameof(privateState));
        if (state.Entries is null || state.Entries.Count == 0)
            throw new ArgumentException("Private state commits no assets.", nameof(privateState));
        if (state.Dummies is null)
            throw new ArgumentException("Private state has no dummy list.", nameof(privateState));
        // Entries plus dummies must fill exactly TreeWidth slots. RequireFreeSlot below also
        // rejects out-of-range and repeated slots, so every one of the 32 leaves ends up assigned
        // before Assemble reads them.
        if (state.Entries.Count + state.Dummies.Count != TreeWidth)
        {
            throw new ArgumentException(
                $"Private state covers {state.Entries.Count + state.Dummies.Count} slots; expected {TreeWidth}.",
                nameof(privateState));
        }

        var leaves = new byte[TreeWidth][];
        foreach (var entry in state.Entries)
        {
            if (entry is null)
                throw new ArgumentException("Private state has a null entry.", nameof(privateState));
            if (entry.AssetInteger < 0L)
                throw new ArgumentException($"Private state has a negative asset integer ({entry.AssetInteger}).", nameof(privateState));
            var salt = RequireHex(entry.SaltHex, SaltByteLength, "salt", nameof(privateState));
            // Entries are placed before dummies, so a dummy claiming an entry's slot is the one
            // reported as the duplicate.
            var slot = RequireFreeSlot(leaves, entry.Slot, nameof(privateState));
            leaves[slot] = ComputeLeaf(entry.AssetInteger, entry.Kind ?? "", salt);
        }

        foreach (var dummy in state.Dummies)
        {
            if (dummy is null)
                throw new ArgumentException("Private state has a null dummy.", nameof(privateState));
            var slot = RequireFreeSlot(leaves, dummy.Slot, nameof(privateState));
            var hash = RequireHex(dummy.Hex, HashByteLength, "dummy leaf", nameof(privateState));
            leaves[slot] = hash;
        }

        // The parsed state is passed through unchanged, so the returned private state is this
        // document re-serialized rather than the input string.
        return Assemble(leaves, state);
    }

    /// <summary>
    /// Re-derives the root from an opening of a leaf: recomputes the leaf
    /// from the opened asset integer, kind tag, and salt, folds the siblings
    /// in bottom-up into the root
    /// (<paramref name="side"/> "L" places the accumulated node first, "R"
    /// places it second), and reports whether the result equals
    /// <paramref name="rootHex"/>. Returns false on any malformed input
    /// (wrong path length, a sibling that is not SHA-512 in hex,
    /// an unknown side, a negative asset integer) rather than throwing.
    /// </summary>
    public static bool VerifyOpening(
        string rootHex,
        long assetInteger,
        string kind,
        string saltHex,
        IReadOnlyList<PathEntry>? path)
    {
        if (path is null || path.Count != PathLength) return false;
        // A negative integer would cast to a large uint64 in ComputeLeaf; rejecting it here keeps
        // the same domain that Build and Rebuild enforce.
        if (assetInteger < 0L) return false;
        if (!TryParseHex(rootHex, HashByteLength, out var root)) return false;
        if (!TryParseHex(saltHex, SaltByteLength, out var salt)) return false;

        // The leaf is recomputed rather than taken from the opening, so the asset integer, kind
        // and salt are all bound by the root comparison.
        var accumulator = ComputeLeaf(assetInteger, kind ?? "", salt);
        foreach (var entry in path)
        {
            if (entry is null) return false;
            // Each sibling must be exactly 128 hex chars, so a truncated or padded node fails here
            // rather than hashing to a different length.
            if (!TryParseHex(entry.H, HashByteLength, out var sibling)) return false;
            accumulator = entry.Side switch
            {
                "L" => ComputeNode(sibling, accumulator),
                "R" => ComputeNode(accumulator, sibling),
                _ => null,
            };
            // An unknown side maps to null, which ends verification with false rather than an
            // exception.
            if (accumulator is null) return false;
        }
        // A fixed-time comparison is used, so the time taken does not depend on how many leading
        // root bytes match.
        return CryptographicOperations.FixedTimeEquals(accumulator, root);
    }

    private static RangeCommitmentResult Assemble(byte[][] leaves, PrivateStateDto state)
    {
        // Level 0 holds the 32 leaves and each later level halves the count (16, 8, 4, 2, 1), so
        // levels[PathLength] holds just the root. This relies on the leaf count being exactly
        // TreeWidth = 2^PathLength.
        var levels = new byte[PathLength + 1][][];
        levels[0] = leaves;
        for (var level = 0; level < PathLength; level++)
        {
            var below = levels[level];
            var above = new byte[below.Length / 2][];
            for (var i = 0; i < above.Length; i++)
                above[i] = ComputeNode(below[2 * i], below[2 * i + 1]);
            levels[level + 1] = above;
        }

        var openings = new RangeCommitmentOpening[state.Entries.Count];
        for (var e = 0; e < state.Entries.Count; e++)
        {
            var entry = state.Entries[e];
            var slot = entry.Slot;
            var path = new PathEntry[PathLength];
            for (var level = 0; level < PathLength; level++)
            {
                // Flipping the low bit gives the other child of the same parent: slot 6 pairs with
                // 7, slot 7 with 6.
                var sibling = slot ^ 1;
                // Even slot: this node is the left child and its sibling sits
                // on the right, so the sibling is appended on the right (the
                // verifier's "R").
                path[level] = new PathEntry(
                    Convert.ToHexStringLower(levels[level][sibling]),
                    (slot & 1) == 0 ? "R" : "L");
                // Halving the index moves to the parent's index one level up. Example: slot 13
                // yields sides L, R, R, L, L and visits indices 13, 6, 3, 1, 0.
                slot >>= 1;
            }
            openings[e] = new RangeCommitmentOpening(
                entry.AssetInteger,
                entry.Kind ?? "",
                entry.SaltHex.ToLowerInvariant(),
                path);
        }

        var root = Convert.ToHexStringLower(levels[PathLength][0]);
        var privateState = System.Text.Json.JsonSerializer.Serialize(state);
        return new RangeCommitmentResult(root, openings, privateState);
    }

    private static byte[] ComputeLeaf(long assetInteger, string kind, ReadOnlySpan<byte> salt)
    {
        var kindByteCount = System.Text.Encoding.UTF8.GetByteCount(kind);
        var data = new byte[1 + 8 + SaltByteLength + kindByteCount];
        data[0] = LeafPrefix;
        // The long is checked to be non-negative before this call, so the cast to ulong keeps its
        // value: 5 encodes as 00 00 00 00 00 00 00 05.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(1, 8), (ulong)assetInteger);
        salt.CopyTo(data.AsSpan(1 + 8, SaltByteLength));
        // The kind has no length prefix and sits last, where the SHA-512 input length fixes where
        // it ends.
        System.Text.Encoding.UTF8.GetBytes(kind.AsSpan(), data.AsSpan(1 + 8 + SaltByteLength));
        return System.Security.Cryptography.SHA512.HashData(data);
    }

    private static byte[] ComputeNode(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // The 129-byte node preimage is 1 prefix byte plus two 64-byte children. The differing
        // prefix byte keeps a node preimage distinct from a leaf preimage.
        Span<byte> data = stackalloc byte[1 + HashByteLength + HashByteLength];
        data[0] = NodePrefix;
        left.CopyTo(data[1..(1 + HashByteLength)]);
        right.CopyTo(data[(1 + HashByteLength)..]);
        return System.Security.Cryptography.SHA512.HashData(data);
    }

    /// <summary>
    /// A uniform integer in [0, <paramref name="n"/>) from an unbiased
    /// big-endian uint32 (power-of-two n needs no rejection).
    /// </summary>
    private static uint UniformBelow(IRandomSource rng, uint n)
    {
        if (n <= 1) return 0;
        // Rejection bound: the largest multiple of n that fits in 2^32, so value % n is uniform.
        // Example: n = 3 gives 2^32 % 3 = 1, so limit = 4294967295 and only the top value is
        // redrawn. For n a power of two the remainder is 0, limit is 2^32 and no draw is ever
        // rejected.
        var limit = 0x1_0000_0000UL - (0x1_0000_0000UL % n);
        Span<byte> draw = stackalloc byte[4];
        uint value;
        do
        {
            rng.NextBytes(draw);
            value = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(draw);
        } while (value >= limit);
        return value % n;
    }

    private static bool TryParseHex(string? hex, int expectedBytes, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // The length is checked first, so only a string of exactly 2 * expectedBytes chars reaches
        // FromHexString. Non-hex chars then throw FormatException and are turned into false.
        if (hex is null || hex.Length != expectedBytes * 2) return false;
        try
        {
            bytes = Convert.FromHexString(hex);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] RequireHex(string? hex, int expectedBytes, string what, string paramName)
    {
        if (!TryParseHex(hex, expectedBytes, out var bytes))
            throw new ArgumentException(
                $"Private state has a malformed {what} (expected {expectedBytes * 2} hex chars).", paramName);
        return bytes;
    }

    private static int RequireFreeSlot(byte[][] leaves, int slot, string paramName)
    {
        // A slot outside the tree would index past the leaves array. Repeated slots are caught by
        // the null check that follows.
        if (slot < 0 || slot >= TreeWidth)
            throw new ArgumentException($"Private state has slot {slot} outside 0..{TreeWidth - 1}.", paramName);
        if (leaves[slot] is not null)
            throw new ArgumentException($"Private state assigns slot {slot} twice.", paramName);
        return slot;
    }

    /// <summary>
    /// The private-state document (version 1): the record of what the
    /// commitment opens to, persisted beside the purchase so
    /// <see cref="Rebuild"/> can recreate the identical tree later.
    /// JSON keys are v/s/entries/dummies, i/k/salt/slot, slot/h.
    /// </summary>
    private sealed record PrivateStateDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("v")] int Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("s")] int Width,
        [property: System.Text.Json.Serialization.JsonPropertyName("entries")] IReadOnlyList<PrivateStateEntry> Entries,
        [property: System.Text.Json.Serialization.JsonPropertyName("dummies")] IReadOnlyList<PrivateStateDummy> Dummies);

    private sealed record PrivateStateEntry(
        [property: System.Text.Json.Serialization.JsonPropertyName("i")] long AssetInteger,
        [property: System.Text.Json.Serialization.JsonPropertyName("k")] string Kind,
        [property: System.Text.Json.Serialization.JsonPropertyName("salt")] string SaltHex,
        [property: System.Text.Json.Serialization.JsonPropertyName("slot")] int Slot);

    private sealed record PrivateStateDummy(
        [property: System.Text.Json.Serialization.JsonPropertyName("slot")] int Slot,
        [property: System.Text.Json.Serialization.JsonPropertyName("h")] string Hex);
}
