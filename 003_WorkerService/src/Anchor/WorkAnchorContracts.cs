using WorkerService.Data.Entities;
using WorkerService.Stack;

namespace WorkerService.Anchor;

/// <summary>A claim signature and the combined public key that verifies it.</summary>
public sealed record WorkClaimSignature(byte[] PublicKey, byte[] Signature);

public interface IWorkClaimSigner
{
    Task<WorkClaimSignature> SignAsync(byte[] canonicalBytes, CancellationToken ct = default);
}

public interface IWorkClaimSignerFactory
{
    IWorkClaimSigner Create(WorkActingIdentity acting);
}

/// <summary>What one anchor tick did for a chain.</summary>
public enum WorkAnchorOutcome
{
    NothingToAnchor,
    Anchored,
    Reconciled,
    Transient,
    Rejected,
    Diverged,
    Parked,
}

/// <summary>The leaves selected for one anchor: their hashes in id order, their count and the cursor after them.</summary>
public sealed record WorkAnchorBatch(IReadOnlyList<byte[]> LeafHashes, long OperationCount, long NewCursor);

/// <summary>Work's store of leaves, chains and anchor submissions.</summary>
public interface IWorkAnchorRepository
{
    Task<WorkAnchorBatch> SelectSinceAsync(string streamAssetId, string deviceId, long cursor, int limit, CancellationToken ct = default);

    Task<W012AnchorSubmission?> GetPendingSubmissionAsync(string chainKey, long sequenceNumber, CancellationToken ct = default);

    Task<W012AnchorSubmission?> GetParkedSubmissionAsync(string chainKey, long sequenceNumber, CancellationToken ct = default);

    /// <summary>Writes the pending submission for its (chain, sequence), replacing an earlier pending one; returns its id.</summary>
    Task<long> UpsertPendingSubmissionAsync(W012AnchorSubmission submission, CancellationToken ct = default);

    /// <summary>Settles the submission as rejected, which parks its chain at that sequence.</summary>
    Task SettleSubmissionRejectedAsync(long submissionId, string errorCode, string journal, CancellationToken ct = default);

    /// <summary>Settles the submission as accepted, advances the chain and stamps the batch's leaves.</summary>
    Task CommitAcceptedAnchorAsync(long submissionId, string chainKey, string claimId, long claimSeq,
        long sequenceNumber, long newCursor, string status, string journal, CancellationToken ct = default);
}
