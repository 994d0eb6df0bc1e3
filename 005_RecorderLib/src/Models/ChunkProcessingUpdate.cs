namespace RecorderLib.Models;

/// <summary>
/// The outcome of processing one chunk; a null field leaves the stored value as it is.
/// </summary>
public sealed class ChunkProcessingUpdate
{
    public string? ProcessedPath { get; init; }
    public string? OneFpsPath { get; init; }
    public string? ThumbnailPath { get; init; }
    public string? SpeedupPath { get; init; }
    public string? WaveformPath { get; init; }
    public string? AudioSpeedupPath { get; init; }
    public double? DurationSeconds { get; init; }
    public long? FileSizeBytes { get; init; }
    public bool? IsFailed { get; init; }
    public string? FailReason { get; init; }
    public bool DeleteOriginal { get; init; }
    public bool MarkAsProcessed { get; init; }
}
