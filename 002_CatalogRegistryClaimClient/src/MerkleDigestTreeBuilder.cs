using System.Security.Cryptography;

namespace Catalog.RegistryClaimClient;

/// <summary>
/// Merkle digest tree:
/// - Hash: SHA-512 (64 bytes)
/// - Leaf: 64-byte SHA-512 hash
/// - Internal: SHA-512(left_child || right_child)
/// - Balancing: SHA-512("") padding to next power of 2
/// - Encoding: lowercase hex, no 0x prefix
/// </summary>
public class MerkleDigestTreeBuilder
{
    private readonly List<byte[]> _leaves = new();
    private byte[][]? _tree;

    /// <summary>
    /// The array is stored by reference; only its length is checked.
    /// </summary>
    public void AddLeaf(byte[] leafHash)
    {
        if (leafHash.Length != 64)
            throw new ArgumentException("Leaf hash must be 64 bytes (SHA-512).", nameof(leafHash));
        _leaves.Add(leafHash);
    }

    public int LeafCount => _leaves.Count;

    /// <summary>
    /// Build the Merkle digest tree and return root hash as lowercase hex.
    /// Safe to call multiple times.
    /// </summary>
    public string Build()
    {
        // Setting an empty array makes GetProof return null and GetRootHash return SHA-512("").
        if (_leaves.Count == 0)
        {
            // Empty tree: root is SHA-512("")
            _tree = Array.Empty<byte[]>();
            return Convert.ToHexString(SHA512.HashData(Array.Empty<byte>())).ToLowerInvariant();
        }

        // Pad leaves to next power of 2
        int n = 1;
        while (n < _leaves.Count) n *= 2;
        var padHash = SHA512.HashData(Array.Empty<byte>()); // SHA-512("")
        // Padding goes on a copy, so LeafCount and a later AddLeaf see only the added leaves.
        var leaves = new List<byte[]>(_leaves);
        while (leaves.Count < n)
            leaves.Add(padHash);

        // Build binary tree
        int total = 2 * n;
        // Index 0 is unused in this 1-based heap. With one leaf, n = 1 and the root is that leaf
        // hash itself, not rehashed.
        _tree = new byte[total][];

        // Leaves at indices [n..2n-1]
        for (int i = 0; i < n; i++)
            _tree[n + i] = leaves[i];

        // Internal nodes at indices [1..n-1]
        for (int i = n - 1; i >= 1; i--)
            _tree[i] = HashPair(_tree[2 * i], _tree[2 * i + 1]);

        // Root at index 1
        return Convert.ToHexString(_tree[1]).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the root hash after Build() has been called.
    /// </summary>
    public string GetRootHash()
    {
        if (_tree is null || _tree.Length < 2)
            return Convert.ToHexString(SHA512.HashData(Array.Empty<byte>())).ToLowerInvariant();
        return Convert.ToHexString(_tree[1]).ToLowerInvariant();
    }

    /// <summary>
    /// Generate a Merkle inclusion proof for the leaf at the given 0-based index.
    /// Proof contains sibling hashes from leaf to root, each with isLeft indicating
    /// whether the sibling should be hashed on the left.
    ///
    /// Heap layout: leaves at [n..2n-1] where n = power-of-2 >= leafCount.
    /// Internal nodes at [1..n-1]. Root at index 1.
    /// For leaf at heap index N, parent is N/2, sibling is N XOR 1.
    /// </summary>
    public MerkleDigestInclusionProof? GetProof(int leafIndex)
    {
        if (_tree is null || _tree.Length < 2) return null;

        // n is recovered from the array length. Indices of pad leaves are in range too and get
        // proofs.
        int n = _tree.Length / 2;
        if (leafIndex < 0 || leafIndex >= n) return null;

        int heapIdx = n + leafIndex;
        var siblings = new List<MerkleDigestProofSibling>();

        while (heapIdx > 1)
        {
            // Example: leaf heap index 5 has sibling 4, which lies left. Then 5/2 = 2 has sibling
            // 3, which lies right.
            int siblingIdx = heapIdx ^ 1; // XOR 1 gives sibling in the same tree level
            siblings.Add(new MerkleDigestProofSibling
            {
                Hash = Convert.ToHexString(_tree[siblingIdx]).ToLowerInvariant(),
                // isLeft indicates the SIBLING's position
                // isLeft=true means sibling is on the left (its hash goes first)
                // isLeft=false means sibling is on the right (target's hash goes first)
                IsLeft = siblingIdx < heapIdx
            });
            // The proof length is log2(n), e.g. 2 siblings for n = 4, and none for a single leaf.
            heapIdx /= 2;
        }

        return new MerkleDigestInclusionProof
        {
            LeafHash = Convert.ToHexString(_tree[n + leafIndex]).ToLowerInvariant(),
            LeafIndex = leafIndex,
            Siblings = siblings,
            RootHash = Convert.ToHexString(_tree[1]).ToLowerInvariant()
        };
    }

    /// <summary>
    /// The left child's bytes come first, so swapping the children changes the parent hash.
    /// </summary>
    private static byte[] HashPair(byte[] left, byte[] right)
    {
        var combined = new byte[left.Length + right.Length];
        Buffer.BlockCopy(left, 0, combined, 0, left.Length);
        Buffer.BlockCopy(right, 0, combined, left.Length, right.Length);
        return SHA512.HashData(combined);
    }

    /// <summary>
    /// Verify a Merkle inclusion proof.
    /// </summary>
    public static bool VerifyProof(MerkleDigestInclusionProof proof)
    {
        // LeafIndex is not checked here; the IsLeft flags alone fix the path. FromHexString throws
        // FormatException on bad hex, and the root is compared case-insensitively.
        var current = Convert.FromHexString(proof.LeafHash);
        foreach (var sibling in proof.Siblings)
        {
            var siblingBytes = Convert.FromHexString(sibling.Hash);
            // isLeft indicates the SIBLING's position
            current = sibling.IsLeft
                ? HashPair(siblingBytes, current)   // sibling left: H(sibling || current)
                : HashPair(current, siblingBytes);   // sibling right: H(current || sibling)
        }
        return Convert.ToHexString(current)
            .Equals(proof.RootHash, StringComparison.OrdinalIgnoreCase);
    }
}

// --- Proof data objects ---

public class MerkleDigestInclusionProof
{
    public string LeafHash { get; set; } = "";
    public int LeafIndex { get; set; }
    public List<MerkleDigestProofSibling> Siblings { get; set; } = new();
    public string RootHash { get; set; } = "";
}

public class MerkleDigestProofSibling
{
    public string Hash { get; set; } = "";
    public bool IsLeft { get; set; }
}
