using System.Text.Json.Serialization;

namespace WorkerService.Data.Entities;

/// <summary>
/// Maps one recorder RecordingSession to its server upload state; the chunks of the session hang
/// off ChunkUploads.
/// </summary>
public class TaskSession
{
    public int Id { get; set; }
    public int TaskId { get; set; }

    /// <summary>The recorder's local RecordingSession Id.</summary>
    public int RecorderSessionId { get; set; }

    /// <summary>Set after the server confirms the upload.</summary>
    public long? ServerSessionId { get; set; }

    /// <summary>pending | uploading | confirmed | failed</summary>
    public string Status { get; set; } = "pending";
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// Null until the session has ended; not derived here from StartedAt and EndedAt.
    /// </summary>
    public int? TotalDurationSeconds { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Excluded from JSON so a session does not serialise every chunk, and each chunk does not
    /// serialise the session again.
    /// </summary>
    [JsonIgnore]
    public ICollection<ChunkUpload> ChunkUploads { get; set; } = new List<ChunkUpload>();
}
