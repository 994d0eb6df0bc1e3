/*
 * Stores and queries recorded chunks through an EF Core context, and deletes the media files that
 * a chunk row points to. Read-only lookups use no-tracking queries, while the methods that change
 * data load a tracked row with FindAsync, modify it and save it. Two listings pick out work by
 * status: chunks still waiting to be processed, and chunks that have no server id yet.
 * UpdateProcessingStatusAsync applies partial processing results and deletes the raw file only
 * after the save succeeds. Failures to delete a file are logged rather than thrown.
 */
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Models;

namespace RecorderLib.Services;

public class ChunkService
{
    private readonly RecorderDbContext _db;
    private readonly CatalogLogger _log;

    public ChunkService(RecorderDbContext db, CatalogLogger log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// Sorting by source recording and then by sequence keeps each recording's chunks together and
    /// in order. The results are untracked, so edits made to them are not saved.
    /// </summary>
    public async Task<List<Chunk>> ListBySessionAsync(int sessionId)
    {
        return await _db.Chunks
            .AsNoTracking()
            .Where(c => c.SessionId == sessionId)
            .Include(c => c.SourceRecording)
            .OrderBy(c => c.SourceRecordingId)
            .ThenBy(c => c.Sequence)
            .ToListAsync();
    }

    public async Task<Chunk?> GetAsync(int id)
    {
        return await _db.Chunks
            .AsNoTracking()
            .Include(c => c.SourceRecording)
            .Include(c => c.Session)
            .FirstOrDefaultAsync(c => c.Id == id);
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it records the upload time in UTC and
    /// returns the saved, tracked entity.
    /// </summary>
    public async Task<Chunk?> SetServerIdAsync(int id, int serverId)
    {
        var chunk = await _db.Chunks.FindAsync(id);
        if (chunk == null) return null;

        chunk.ServerId = serverId;
        chunk.UploadedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return chunk;
    }

    /// <summary>
    /// All eleven path fields go through DeleteFileIfExists, which skips null or missing paths and
    /// logs failed deletes, so one bad file does not stop the row from being removed.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        var chunk = await _db.Chunks.FindAsync(id);
        if (chunk == null) return false;

        // Delete files if they exist
        DeleteFileIfExists(chunk.OriginalPath);
        DeleteFileIfExists(chunk.ProcessedPath);
        DeleteFileIfExists(chunk.OneFpsPath);
        DeleteFileIfExists(chunk.ThumbnailPath);
        DeleteFileIfExists(chunk.SpeedupPath);
        DeleteFileIfExists(chunk.WaveformPath);
        DeleteFileIfExists(chunk.AudioSpeedupPath);
        DeleteFileIfExists(chunk.MergedPath);
        DeleteFileIfExists(chunk.MergedSpeedupPath);
        DeleteFileIfExists(chunk.WithAudioPath);
        DeleteFileIfExists(chunk.WithAudioSpeedupPath);

        _db.Chunks.Remove(chunk);
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// This query is tracked, so any changes made to the returned entities are saved by a later
    /// SaveChangesAsync on the same context. It selects unprocessed, non-failed chunks that still
    /// hold a raw file, oldest first.
    /// </summary>
    public async Task<List<Chunk>> GetPendingProcessingAsync()
    {
        return await _db.Chunks
            .Where(c => !c.IsProcessed && !c.IsFailed && c.OriginalPath != null)
            .Include(c => c.SourceRecording)
            .Include(c => c.Session)
            .OrderBy(c => c.RecordedAt)
            .ToListAsync();
    }

    /// <summary>
    /// A chunk counts as unuploaded while ServerId is null. Failed chunks are excluded, and
    /// processing state is not checked.
    /// </summary>
    public async Task<List<Chunk>> GetUnuploadedAsync()
    {
        return await _db.Chunks
            .Where(c => c.ServerId == null && !c.IsFailed)
            .Include(c => c.SourceRecording)
            .OrderBy(c => c.RecordedAt)
            .ToListAsync();
    }

    public async Task<List<Chunk>> GetBySourceRecordingAsync(int sourceRecordingId)
    {
        return await _db.Chunks
            .Where(c => c.SourceRecordingId == sourceRecordingId)
            .OrderBy(c => c.Sequence)
            .ToListAsync();
    }

    /// <summary>
    /// An Id of 0 marks a new entity to insert. Any other chunk is saved only if this context
    /// already tracks it, because it is not attached here.
    /// </summary>
    public async Task<Chunk> SaveAsync(Chunk chunk)
    {
        if (chunk.Id == 0)
        {
            _db.Chunks.Add(chunk);
        }
        await _db.SaveChangesAsync();
        return chunk;
    }

    /// <summary>
    /// Nulls each merged path whose file is gone and saves only when something changed. For
    /// example, if MergedPath is set but its file was deleted and MergedSpeedupPath is null,
    /// MergedPath becomes null and the method returns true. It returns false when the row is
    /// missing.
    /// </summary>
    public async Task<bool> ClearMissingMergedPathsAsync(int id)
    {
        var chunk = await _db.Chunks.FindAsync(id);
        if (chunk == null) return false;

        var changed = false;
        if (!string.IsNullOrEmpty(chunk.MergedPath) && !File.Exists(chunk.MergedPath))
        {
            chunk.MergedPath = null;
            changed = true;
        }
        if (!string.IsNullOrEmpty(chunk.MergedSpeedupPath) && !File.Exists(chunk.MergedSpeedupPath))
        {
            chunk.MergedSpeedupPath = null;
            changed = true;
        }
        if (changed)
            await _db.SaveChangesAsync();
        return changed;
    }

    /// <summary>
    /// Only the fields given in the update are applied, so results can arrive one at a time. Each
    /// path sets its matching availability flag. A missing chunk is ignored silently.
    /// </summary>
    public async Task UpdateProcessingStatusAsync(int id, ChunkProcessingUpdate update)
    {
        var chunk = await _db.Chunks.FindAsync(id);
        if (chunk == null) return;

        if (update.ProcessedPath != null)
        {
            chunk.ProcessedPath = update.ProcessedPath;
            chunk.IsProcessed = true;
        }

        if (update.OneFpsPath != null)
        {
            chunk.OneFpsPath = update.OneFpsPath;
            chunk.IsOneFpsAvailable = true;
        }

        if (update.ThumbnailPath != null)
        {
            chunk.ThumbnailPath = update.ThumbnailPath;
            chunk.IsThumbnailGenerated = true;
        }

        if (update.SpeedupPath != null)
        {
            chunk.SpeedupPath = update.SpeedupPath;
            chunk.IsSpeedupAvailable = true;
        }

        if (update.WaveformPath != null)
            chunk.WaveformPath = update.WaveformPath;

        if (update.AudioSpeedupPath != null)
            chunk.AudioSpeedupPath = update.AudioSpeedupPath;

        if (update.DurationSeconds.HasValue)
            chunk.DurationSeconds = update.DurationSeconds.Value;

        if (update.FileSizeBytes.HasValue)
            chunk.FileSizeBytes = update.FileSizeBytes.Value;

        // FailReason is copied whenever IsFailed has a value, so sending IsFailed false with no
        // reason also clears the reason.
        if (update.IsFailed.HasValue)
        {
            chunk.IsFailed = update.IsFailed.Value;
            chunk.FailReason = update.FailReason;
        }

        // The raw path is kept before the field is cleared so that the file can be deleted after
        // the save.
        string? originalToDelete = null;
        if (update.DeleteOriginal && chunk.OriginalPath != null)
        {
            originalToDelete = chunk.OriginalPath;
            chunk.OriginalPath = null;
            chunk.IsOriginalAvailable = false;
        }
        if (update.MarkAsProcessed)
            chunk.IsProcessed = true;

        // The timestamp is set on every call, including calls that report a failure.
        chunk.ProcessedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // Delete raw file only after DB save confirms the update
        if (originalToDelete != null)
            DeleteFileIfExists(originalToDelete);
    }

    /// <summary>
    /// Skips null, empty or absent paths. Exceptions thrown by File.Delete are logged and
    /// swallowed.
    /// </summary>
    private void DeleteFileIfExists(string? path)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            try { File.Delete(path); } catch (Exception ex) { _log.Error($"Failed to delete file {path}: {ex.Message}"); }
        }
    }
}
