using Microsoft.EntityFrameworkCore;
using WorkerService.Data;
using WorkerService.Data.Entities;

namespace WorkerService.Anchor;

/// <summary><see cref="IWorkAnchorRepository"/> on the worker's PostgreSQL database.</summary>
public sealed class EfWorkAnchorRepository : IWorkAnchorRepository
{
    private const string Pending = "pending";
    private const string Rejected = "rejected";

    private readonly WorkerDbContext _db;

    public EfWorkAnchorRepository(WorkerDbContext db)
    {
        _db = db;
    }

    public async Task<WorkAnchorBatch> SelectSinceAsync(string streamAssetId, string deviceId, long cursor, int limit, CancellationToken ct = default)
    {
        var leaves = await _db.W012AnchorLeaves.AsNoTracking()
            .Where(l => l.StreamAssetId == streamAssetId && l.DeviceId == deviceId && l.Id > cursor)
            .OrderBy(l => l.Id)
            .Take(limit)
            .Select(l => new { l.Id, l.Sha512Hex })
            .ToListAsync(ct).ConfigureAwait(false);
        return new WorkAnchorBatch(
            leaves.Select(l => Convert.FromHexString(l.Sha512Hex)).ToList(),
            leaves.Count,
            leaves.Count == 0 ? cursor : leaves[^1].Id);
    }

    public Task<W012AnchorSubmission?> GetPendingSubmissionAsync(string chainKey, long sequenceNumber, CancellationToken ct = default) =>
        FindAsync(chainKey, sequenceNumber, Pending, ct);

    public Task<W012AnchorSubmission?> GetParkedSubmissionAsync(string chainKey, long sequenceNumber, CancellationToken ct = default) =>
        FindAsync(chainKey, sequenceNumber, Rejected, ct);

    private Task<W012AnchorSubmission?> FindAsync(string chainKey, long sequenceNumber, string status, CancellationToken ct) =>
        _db.W012AnchorSubmissions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.ChainKey == chainKey && s.SequenceNumber == sequenceNumber && s.Status == status, ct);

    public async Task<long> UpsertPendingSubmissionAsync(W012AnchorSubmission submission, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var row = await _db.W012AnchorSubmissions
            .FirstOrDefaultAsync(s => s.ChainKey == submission.ChainKey && s.SequenceNumber == submission.SequenceNumber
                && s.Status == Pending, ct).ConfigureAwait(false);
        if (row == null)
        {
            row = submission;
            row.CreatedAt = now;
            _db.W012AnchorSubmissions.Add(row);
        }
        else
        {
            row.ClientIdempotencyKey = submission.ClientIdempotencyKey;
            row.StreamAssetId = submission.StreamAssetId;
            row.MerkleRoot = submission.MerkleRoot;
            row.MerkleAlgorithm = submission.MerkleAlgorithm;
            row.OperationCount = submission.OperationCount;
            row.CursorStart = submission.CursorStart;
            row.CursorEnd = submission.CursorEnd;
            row.IntervalStart = submission.IntervalStart;
            row.IntervalEnd = submission.IntervalEnd;
        }
        row.Status = Pending;
        row.UpdatedAt = now;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row.Id;
    }

    public async Task SettleSubmissionRejectedAsync(long submissionId, string errorCode, string journal, CancellationToken ct = default)
    {
        var row = await _db.W012AnchorSubmissions.FirstAsync(s => s.Id == submissionId, ct).ConfigureAwait(false);
        row.Status = Rejected;
        row.ErrorCode = errorCode;
        row.CprResponse = journal;
        row.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task CommitAcceptedAnchorAsync(long submissionId, string chainKey, string claimId, long claimSeq,
        long sequenceNumber, long newCursor, string status, string journal, CancellationToken ct = default)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var row = await _db.W012AnchorSubmissions.FirstAsync(s => s.Id == submissionId, ct).ConfigureAwait(false);
        row.Status = status;
        row.ClaimId = claimId;
        row.CprResponse = journal;
        row.UpdatedAt = now;

        var chain = await _db.W012AnchorChains.FirstAsync(c => c.ChainKey == chainKey, ct).ConfigureAwait(false);
        chain.GenesisClaimId ??= claimId;
        chain.LastClaimId = claimId;
        chain.LastClaimSeq = claimSeq;
        chain.LastSequenceNumber = sequenceNumber;
        chain.LastCursor = newCursor;
        chain.UpdatedAt = now;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);

        await _db.W012AnchorLeaves
            .Where(l => l.StreamAssetId == chain.StreamAssetId && l.DeviceId == chain.DeviceId
                && l.Id > row.CursorStart && l.Id <= newCursor)
            .ExecuteUpdateAsync(u => u
                .SetProperty(l => l.AnchorClaimId, claimId)
                .SetProperty(l => l.AnchorSequence, sequenceNumber), ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }
}
