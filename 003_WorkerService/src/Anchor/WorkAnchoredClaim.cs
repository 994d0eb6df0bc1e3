namespace WorkerService.Anchor;

/// <summary>A claim and the Merkle root and sequence number of its anchor.</summary>
public sealed record WorkAnchoredClaim(
    string ClaimId,
    string MerkleRoot,
    long? SequenceNumber);
