/*
 * Synchronous in-process event hub. Emit calls every OnEvent subscriber on the caller's thread,
 * and each helper stamps a new event with DateTime.UtcNow before emitting it. With no subscribers,
 * the null-conditional invoke makes Emit do nothing.
 */
namespace RecorderLib.Events;

/// <summary>In-process publisher of recorder events; subscribers attach to <see cref="OnEvent"/>.</summary>
public sealed class RecorderEventBus
{
    /// <summary>
    /// Multicast delegate: a subscriber that throws stops later subscribers from running, and the
    /// exception propagates to the code that emitted.
    /// </summary>
    public event Action<RecorderEvent>? OnEvent;

    public void Emit(RecorderEvent e) => OnEvent?.Invoke(e);

    public void EmitSessionPostProcessingStarted(int sessionId) =>
        Emit(new RecorderEvent.SessionPostProcessingStarted(sessionId, DateTime.UtcNow));

    public void EmitSessionPostProcessingCompleted(int sessionId) =>
        Emit(new RecorderEvent.SessionPostProcessingCompleted(sessionId, DateTime.UtcNow));

    public void EmitSessionPostProcessingFailed(int sessionId, string error) =>
        Emit(new RecorderEvent.SessionPostProcessingFailed(sessionId, error, DateTime.UtcNow));

    /// <summary>
    /// No helper exists for ChunkProcessed; callers build that record with its ChunkFiles and pass
    /// it to Emit.
    /// </summary>
    public void EmitChunkMerged(int sessionId, int chunkId, string mergedPath, string? mergedSpeedupPath) =>
        Emit(new RecorderEvent.ChunkMerged(sessionId, chunkId, mergedPath, mergedSpeedupPath, DateTime.UtcNow));

    public void EmitChunkMergeFailed(int sessionId, int chunkId, string error) =>
        Emit(new RecorderEvent.ChunkMergeFailed(sessionId, chunkId, error, DateTime.UtcNow));

    public void EmitChunkAudioMerged(int sessionId, int chunkId, string withAudioPath, string? withAudioSpeedupPath) =>
        Emit(new RecorderEvent.ChunkAudioMerged(sessionId, chunkId, withAudioPath, withAudioSpeedupPath, DateTime.UtcNow));

    public void EmitChunkAudioMergeFailed(int sessionId, int chunkId, string error) =>
        Emit(new RecorderEvent.ChunkAudioMergeFailed(sessionId, chunkId, error, DateTime.UtcNow));
}
