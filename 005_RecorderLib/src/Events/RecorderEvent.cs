/*
 * Immutable event records for chunk and session post-processing outcomes. Each nested type fixes
 * its EventType string and passes SessionId and Timestamp to the abstract base. ChunkFiles bundles
 * every file variant of a chunk, so a ChunkProcessed subscriber gets all the paths at once.
 * RecorderEventBus has a helper that builds each record type except ChunkProcessed.
 */
namespace RecorderLib.Events;

/// <summary>The paths of a chunk's files, one per variant; null where the variant was not made.</summary>
public sealed record ChunkFiles(
    string? Original,
    string? Processed,
    string? Onefps,
    string? Thumbnail,
    string? Speedup,
    string? Waveform,
    string? AudioSpeedup,
    string? Merged,
    string? MergedSpeedup,
    string? WithAudio,
    string? WithAudioSpeedup);

/// <summary>Something the recorder did to a session or one of its chunks.</summary>
public abstract record RecorderEvent(string EventType, int SessionId, DateTime Timestamp)
{
    /// <summary>
    /// EventType is a fixed kebab-case string, so subscribers can switch on it without a type test;
    /// SessionId and Timestamp pass through to the base.
    /// </summary>
    public sealed record ChunkProcessed(int SessionId, int ChunkId, ChunkFiles Files, DateTime Timestamp)
        : RecorderEvent("chunk-processed", SessionId, Timestamp);

    /// <summary>
    /// MergedSpeedupPath may be null, while MergedPath is always given for a successful merge.
    /// </summary>
    public sealed record ChunkMerged(int SessionId, int ChunkId, string MergedPath, string? MergedSpeedupPath, DateTime Timestamp)
        : RecorderEvent("chunk-merged", SessionId, Timestamp);

    /// <summary>
    /// Failure records carry only the error text and no file paths.
    /// </summary>
    public sealed record ChunkMergeFailed(int SessionId, int ChunkId, string Error, DateTime Timestamp)
        : RecorderEvent("chunk-merge-failed", SessionId, Timestamp);

    public sealed record ChunkAudioMerged(int SessionId, int ChunkId, string WithAudioPath, string? WithAudioSpeedupPath, DateTime Timestamp)
        : RecorderEvent("chunk-audio-merged", SessionId, Timestamp);

    public sealed record ChunkAudioMergeFailed(int SessionId, int ChunkId, string Error, DateTime Timestamp)
        : RecorderEvent("chunk-audio-merge-failed", SessionId, Timestamp);

    public sealed record SessionPostProcessingStarted(int SessionId, DateTime Timestamp)
        : RecorderEvent("session-post-processing-started", SessionId, Timestamp);

    public sealed record SessionPostProcessingCompleted(int SessionId, DateTime Timestamp)
        : RecorderEvent("session-post-processing-completed", SessionId, Timestamp);

    public sealed record SessionPostProcessingFailed(int SessionId, string Error, DateTime Timestamp)
        : RecorderEvent("session-post-processing-failed", SessionId, Timestamp);
}
