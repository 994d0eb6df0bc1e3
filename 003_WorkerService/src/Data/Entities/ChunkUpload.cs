using System.Text.Json.Serialization;

namespace WorkerService.Data.Entities;

/// <summary>
/// One row per recorder chunk uploaded under a task session, tracking both the raw chunk upload and
/// the optional merged-file upload with separate status, error and retry fields.
/// </summary>
public class ChunkUpload
{
    public int Id { get; set; }
    public int TaskSessionId { get; set; }

    /// <summary>The recorder's local ChunkId.</summary>
    public int RecorderChunkId { get; set; }

    /// <summary>The server-assigned ChunkId after upload confirmation.</summary>
    public int? ServerChunkId { get; set; }

    /// <summary>pending | uploading | confirmed | failed</summary>
    public string Status { get; set; } = "pending";
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }

    public long? FileSizeBytes { get; set; }
    public DateTime? UploadedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Recorder-side merge state for this chunk: idle | pending | merging | merged | failed. Null = no merge needed.</summary>
    public string? MergeStatus { get; set; }
    /// <summary>Last error from the merged-file upload step.</summary>
    public string? MergeErrorMessage { get; set; }
    /// <summary>
    /// Counts merged-file upload attempts on its own, so merge retries never consume the chunk's
    /// RetryCount.
    /// </summary>
    public int MergeRetryCount { get; set; }
    public DateTime? MergeUploadedAt { get; set; }

    /// <summary>
    /// Kept out of JSON so serialising a chunk does not pull its session back in and loop through
    /// the session's ChunkUploads.
    /// </summary>
    [JsonIgnore]
    public TaskSession? TaskSession { get; set; }
}
