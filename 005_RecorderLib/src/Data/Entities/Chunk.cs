/*
 * Entity row for one recorded chunk file, tied both to its session and to its source recording.
 * RecorderDbContext makes the pair of source recording and sequence unique and deletes chunks with
 * either parent. Each nullable path column holds one derived variant of the file and matches a
 * field of ChunkFiles in events. ServerId is nullable and indexed only where it is set.
 */
using System.ComponentModel.DataAnnotations;

namespace RecorderLib.Data.Entities;

/// <summary>One recorded file of a source recording and the variants made from it.</summary>
public class Chunk
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public int SourceRecordingId { get; set; }
    /// <summary>
    /// Position of the chunk within its source recording; unique per SourceRecordingId, so two
    /// chunks of one source cannot share a number.
    /// </summary>
    public int Sequence { get; set; }
    public DateTime RecordedAt { get; set; }
    public double? DurationSeconds { get; set; }
    public long? FileSizeBytes { get; set; }
    [MaxLength(500)] public string? OriginalPath { get; set; }
    [MaxLength(500)] public string? ProcessedPath { get; set; }
    [MaxLength(500)] public string? OneFpsPath { get; set; }
    [MaxLength(500)] public string? ThumbnailPath { get; set; }
    [MaxLength(500)] public string? SpeedupPath { get; set; }
    [MaxLength(500)] public string? WaveformPath { get; set; }
    [MaxLength(500)] public string? AudioSpeedupPath { get; set; }
    [MaxLength(500)] public string? MergedPath { get; set; }
    [MaxLength(500)] public string? MergedSpeedupPath { get; set; }
    [MaxLength(500)] public string? WithAudioPath { get; set; }
    [MaxLength(500)] public string? WithAudioSpeedupPath { get; set; }
    public bool IsOriginalAvailable { get; set; }
    public bool IsProcessed { get; set; }
    public bool IsOneFpsAvailable { get; set; }
    public bool IsThumbnailGenerated { get; set; }
    public bool IsSpeedupAvailable { get; set; }
    public bool IsFailed { get; set; }
    public string? FailReason { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public int? ServerId { get; set; }
    public DateTime? UploadedAt { get; set; }

    /// <summary>
    /// Initialized with null! so the required navigations need no constructor; a new Chunk needs
    /// these objects or their ids before saving, as RecorderExample does by setting Session and
    /// SourceRecording.
    /// </summary>
    public Session Session { get; set; } = null!;
    public SourceRecording SourceRecording { get; set; } = null!;
}
