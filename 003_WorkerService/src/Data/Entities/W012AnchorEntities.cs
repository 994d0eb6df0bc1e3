// W-012 entities for the recorder's work-process anchoring pipeline:
//
//   * work_stream            — one rolling work stream per (workspace, task ref).
//   * work_anchor_leaf       — one hashed file per chunk and variant.
//   * work_anchor_chain      — per (stream_asset_id, device) anchor cursor.
//   * work_anchor_submission — log of anchor submissions.
//   * stack sessions and packages — staged package deliveries.
using System.Text.Json.Serialization;

namespace WorkerService.Data.Entities;

/// <summary>One leaf in the recorder's per-stream contribution tree: one
/// hashed file per chunk and variant (see <see cref="W012LeafVariants"/>).</summary>
public class W012AnchorLeaf
{
    /// <summary>
    /// Database identity; also orders leaves within a (stream, device) scope through the composite
    /// index on StreamAssetId, DeviceId and Id.
    /// </summary>
    public long Id { get; set; }
    public string WorkspaceId { get; set; } = "";
    public string StreamAssetId { get; set; } = "";
    public int RecorderSessionId { get; set; }
    public int RecorderChunkId { get; set; }
    /// <summary>Variant discriminator. One row per (stream,
    /// recorder_session, recorder_chunk, variant).</summary>
    public string Variant { get; set; } = "";
    /// <summary>SHA-512 over the on-disk file, lowercase hex.</summary>
    public string Sha512Hex { get; set; } = "";
    /// <summary>
    /// Byte length of the file at the time it was hashed, stored next to Sha512Hex so both describe
    /// the same content.
    /// </summary>
    public long FileBytes { get; set; }
    public string FilePath { get; set; } = "";
    /// <summary>Recorder-side capture instant of chunk start (UTC).</summary>
    public DateTime RecordedAt { get; set; }
    /// <summary>Recorder-side digest timestamp.</summary>
    public DateTime DigestedAt { get; set; }
    public string DeviceId { get; set; } = "";

    /// <summary>Last anchor claim that picked this leaf up. NULL until the leaf
    /// has been bundled into a submission.</summary>
    public string? AnchorClaimId { get; set; }
    /// <summary>
    /// Set together with AnchorClaimId when the leaf is bundled; both stay null for leaves not yet
    /// submitted.
    /// </summary>
    public long? AnchorSequence { get; set; }
}

/// <summary>Catalog of the variant tags the recorder ships per leaf.</summary>
public static class W012LeafVariants
{
    /// <summary>
    /// These tags are the stored Variant values and form part of the unique leaf key, so renaming
    /// one breaks matching with rows already written.
    /// </summary>
    public const string Original = "original";
    public const string Processed = "processed";
    public const string OneFps = "onefps";
    public const string Thumbnail = "thumbnail";
    public const string Speedup = "speedup";
    public const string Waveform = "waveform";
    public const string AudioSpeedup = "audiospeedup";
    public const string Merged = "merged";
    public const string MergedSpeedup = "mergedspeedup";
    public const string WithAudio = "withaudio";
    public const string WithAudioSpeedup = "withaudiospeedup";

    /// <summary>Catalog of variants the recorder is allowed to anchor.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Original, Processed, OneFps, Thumbnail, Speedup, Waveform, AudioSpeedup,
        Merged, MergedSpeedup, WithAudio, WithAudioSpeedup,
    };
}

/// <summary>Per-(stream_asset_id, device_id) anchor stream cursor: the last
/// claim, the last device cursor and the last sequence number the recorder
/// submitted under this scope.</summary>
public class W012AnchorChain
{
    /// <summary>Primary key of the chain, stored as a single string.</summary>
    public string ChainKey { get; set; } = "";
    /// <summary>
    /// The scope of a chain is (StreamAssetId, DeviceId), enforced by a unique index; ChainKey is a
    /// separate string key for the same row.
    /// </summary>
    public string WorkspaceId { get; set; } = "";
    public string StreamAssetId { get; set; } = "";
    public string DeviceId { get; set; } = "";
    /// <summary>Operator id of the party the chain is bound to.</summary>
    public string CprOperatorId { get; set; } = "";
    /// <summary>Recorder's registry identifier.</summary>
    public string RegistryType { get; set; } = "";
    /// <summary>Claim id of the genesis claim.</summary>
    public string? GenesisClaimId { get; set; }
    /// <summary>Claim id of the most recent anchor. NULL until the recorder
    /// writes its first submission.</summary>
    public string? LastClaimId { get; set; }
    /// <summary>Numeric form of the last claim id, if any.</summary>
    public long? LastClaimSeq { get; set; }
    /// <summary>Last batch number submitted for this chain.</summary>
    public long LastSequenceNumber { get; set; }
    /// <summary>Device-clock cursor of the last sealed slice.</summary>
    public long LastCursor { get; set; }
    /// <summary>
    /// Null when no grant is recorded for the chain.
    /// </summary>
    public string? GrantedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One rolling work stream the recorder is producing, one per
/// (workspace id, task ref).</summary>
public class W012WorkStream
{
    /// <summary>
    /// One row per (WorkspaceId, TaskRef) and one per AssetId; both are enforced by unique indexes
    /// in the configuration.
    /// </summary>
    public int Id { get; set; }
    public string WorkspaceId { get; set; } = "";
    public string TaskRef { get; set; } = "";
    /// <summary>Rolling stream's own asset id.</summary>
    public string AssetId { get; set; } = "";
    public string CprOperatorId { get; set; } = "";
    /// <summary>Claim id of the stream's registration claim.</summary>
    public string RegistrationClaimId { get; set; } = "";
    /// <summary>Genesis id of the party stream the work stream belongs to.</summary>
    public string PartyStreamGenesisId { get; set; } = "";
    /// <summary>
    /// Stored free-form, up to 32 characters; no fixed set of values is defined in these entities.
    /// </summary>
    public string Kind { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>Per-submission log. Failures land here as well.</summary>
public class W012AnchorSubmission
{
    /// <summary>
    /// Attempts that fail are logged too, so several rows may share a ChainKey and SequenceNumber
    /// only if retries are written as new rows.
    /// </summary>
    public long Id { get; set; }
    public string ChainKey { get; set; } = "";
    /// <summary>Per-submission key so a retry of the same submission is stable.</summary>
    public string ClientIdempotencyKey { get; set; } = "";
    public string StreamAssetId { get; set; } = "";
    /// <summary>Batch counter, monotonic per chain key.</summary>
    public long SequenceNumber { get; set; }
    /// <summary>Number of leaves in this submission's slice.</summary>
    public long OperationCount { get; set; }
    /// <summary>
    /// Root over the leaves of the slice, computed with MerkleAlgorithm, which defaults to SHA-512
    /// like the leaf hashes.
    /// </summary>
    public string MerkleRoot { get; set; } = "";
    public string MerkleAlgorithm { get; set; } = "SHA-512";
    /// <summary>Device cursor at slice start.</summary>
    public long CursorStart { get; set; }
    /// <summary>Device cursor at slice end.</summary>
    public long CursorEnd { get; set; }
    public DateTime IntervalStart { get; set; }
    public DateTime IntervalEnd { get; set; }
    /// <summary>
    /// Free-form status string; these entities define no constants for it.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string? ClaimId { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// Raw response text from the registry, kept for diagnosing rejected or failed submissions.
    /// </summary>
    public string? CprResponse { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One recorder session whose packages are delivered in stages.</summary>
public class W012StackSession
{
    /// <summary>
    /// A recorder session enrolled for staged delivery; its Packages carry the preliminary and
    /// final deliveries.
    /// </summary>
    public int Id { get; set; }
    public int RecorderSessionId { get; set; }
    /// <summary>
    /// Null until the session is tied to a work stream.
    /// </summary>
    public string? StreamAssetId { get; set; }
    public string WorkspaceId { get; set; } = "";
    public string TaskRef { get; set; } = "";
    /// <summary>enrolled | delivering | sealed | parked | failed</summary>
    public string Status { get; set; } = "enrolled";
    public string? ParkedReason { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int? TotalDurationSeconds { get; set; }
    public string? DeviceId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<W012StackPackage> Packages { get; set; } = new List<W012StackPackage>();
}

/// <summary>One package delivered for a stack session.</summary>
public class W012StackPackage
{
    /// <summary>
    /// One delivery stage of a stack session; Role tells whether this is the preliminary or the
    /// final package.
    /// </summary>
    public int Id { get; set; }
    public int WorkStackSessionId { get; set; }

    /// <summary>"P" — preliminary; "F" — final.</summary>
    public string Role { get; set; } = "";

    public string? PackageId { get; set; }

    /// <summary>
    /// Serial, LocalPackageId and SubmissionId stay null until the matching step of delivery
    /// assigns them.
    /// </summary>
    public int? Serial { get; set; }
    public long? LocalPackageId { get; set; }
    public long? SubmissionId { get; set; }

    /// <summary>Working directory the plan and part files were written to.</summary>
    public string? WorkingCopyDir { get; set; }

    /// <summary>status: see <see cref="W012StackPackageStatus"/>.</summary>
    public string Status { get; set; } = "pending";

    public string? PlanJson { get; set; }
    public string? FilePathsJson { get; set; }
    public int? PartCount { get; set; }
    /// <summary>How many parts have been uploaded.</summary>
    public int PartsAppended { get; set; }
    public long? BytesTotal { get; set; }

    public int RetryCount { get; set; }
    public int RejectedCount { get; set; }
    /// <summary>
    /// RetryCount, RejectedCount and GrantMemoAttempts count different failure paths and are
    /// incremented independently.
    /// </summary>
    public int GrantMemoAttempts { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? StoredAt { get; set; }
    /// <summary>
    /// Required navigation with no initializer; it is null on a newly constructed package until the
    /// session is attached or loaded.
    /// </summary>
    public W012StackSession Session { get; set; }
}

/// <summary>
/// Status values for W012StackPackage.Status. Parked is neither terminal nor active: a parked
/// package is not resumed by code that scans Active.
/// </summary>
public static class W012StackPackageStatus
{
    public const string Pending = "pending";
    public const string Planned = "planned";
    public const string Open = "open";
    public const string Appending = "appending";
    public const string Sealing = "sealing";
    public const string Stored = "stored";
    public const string Skipped = "skipped";
    public const string Parked = "parked";
    public const string Failed = "failed";

    /// <summary>
    /// Stored, Skipped and Failed end a package; a terminal package should not be moved back into
    /// an Active state.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status == Stored || status == Skipped || status == Failed;

    /// <summary>
    /// Pending through Sealing are the states still in progress; any value outside this list and
    /// IsTerminal is Parked.
    /// </summary>
    public static readonly IReadOnlyList<string> Active = new[] { Pending, Planned, Open, Appending, Sealing };
}
