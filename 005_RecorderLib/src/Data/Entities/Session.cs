/*
 * Entity for one recording session. It carries its own set of the recording options beside the
 * optional Profile link, so those options remain when ProfileId is set to null after its profile
 * is deleted. Status is indexed for lookups by state. PostProcessingStatus starts as "none", and
 * RecorderExample creates a session with "pending" before handing it to SessionPostProcessor.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderLib.Data.Entities;

/// <summary>One recording session: its settings, timing, upload and post-processing state.</summary>
public class Session
{
    public int Id { get; set; }
    public int? ProfileId { get; set; }
    public string? Description { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public DateTime? PausedAt { get; set; }
    [MaxLength(20)]
    public string Status { get; set; } = "";
    public int TotalPausedSeconds { get; set; }
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool ProcessWhileRecording { get; set; }
    public bool CreateOneFpsVersion { get; set; }
    public bool Create32xSpeedup { get; set; }
    public bool CreateWaveform { get; set; }
    public bool StoreOriginal { get; set; }
    public bool CompressRecording { get; set; }
    public int ChunkDurationSeconds { get; set; }
    public bool AutoMergeOverlay { get; set; }
    public bool AutoMergeAudio { get; set; }
    [MaxLength(20)]
    public string PostProcessingStatus { get; set; } = "none";
    public string? PostProcessingError { get; set; }
    public DateTime? PostProcessedAt { get; set; }

    public Profile? Profile { get; set; }
    public ICollection<SourceRecording> SourceRecordings { get; set; } = new List<SourceRecording>();
    /// <summary>
    /// Chunks are reachable here and through each SourceRecording, and deleting the session
    /// cascades along both paths.
    /// </summary>
    public ICollection<Chunk> Chunks { get; set; } = new List<Chunk>();
}
