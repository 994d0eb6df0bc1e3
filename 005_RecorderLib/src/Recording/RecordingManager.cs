using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Catalog.Dashboard;
using RecorderLib.Data.Entities;
using RecorderLib.Sources;

namespace RecorderLib.Recording;

/// <summary>
/// Runs source recordings: one FFmpeg per source writing MPEG-TS chunk files into the source's
/// <see cref="SourceRecording.BasePath"/>, a new chunk every chunk duration.
/// </summary>
public class RecordingManager
{
    private const string ChunkPrefix = "chunk_";

    private readonly FfmpegHelper _ffmpegHelper;
    private readonly CatalogLogger _log;
    private readonly ConcurrentDictionary<int, (SourceRecording Recording, Process Process)> _active = new();

    public RecordingManager(FfmpegHelper ffmpegHelper, CatalogLogger log)
    {
        _ffmpegHelper = ffmpegHelper;
        _log = log;
    }

    /// <summary>Starts recording <paramref name="source"/> for <paramref name="recording"/>.</summary>
    public void StartSourceRecording(SourceRecording recording, IRecordSource source, int chunkDurationSeconds)
    {
        var dir = recording.BasePath ?? throw new ArgumentException("The source recording has no BasePath.", nameof(recording));
        Directory.CreateDirectory(dir);
        var seconds = chunkDurationSeconds.ToString(CultureInfo.InvariantCulture);
        var args = $"{source.GetInputArgs("libx264")} -c:v libx264 -preset ultrafast -pix_fmt yuv420p " +
                   $"-force_key_frames \"expr:gte(t,n_forced*1)\" -f segment -segment_time {seconds} " +
                   $"-segment_format mpegts -reset_timestamps 1 \"{Path.Combine(dir, ChunkPrefix + "%05d.ts")}\"";
        var filter = new FfmpegOutputFilter($"Recording:{recording.Id}");
        var process = _ffmpegHelper.StartFfmpegProcess(args, null,
            line => { if (filter.Filter(line) is { } l) _log.Debug(l); },
            code => _log.Debug($"Recording {recording.Id} FFmpeg exited with code {code}"),
            closeStdOut: false);
        _active[recording.Id] = (recording, process);
        recording.Status = "recording";
        _log.Info($"Recording source {recording.Id} into {dir}");
    }

    /// <summary>Stops the source recording: "q" on stdin, then a kill if FFmpeg does not exit.</summary>
    public void StopSourceRecording(int sourceRecordingId)
    {
        if (!_active.TryRemove(sourceRecordingId, out var entry)) return;
        try
        {
            if (!entry.Process.HasExited)
            {
                entry.Process.StandardInput.WriteLine("q");
                if (!entry.Process.WaitForExit(5000)) entry.Process.Kill(entireProcessTree: true);
            }
        }
        finally
        {
            entry.Process.Dispose();
            entry.Recording.Status = "stopped";
        }
    }

    /// <summary>The source recording while it records, else null.</summary>
    public SourceRecording? GetActiveSourceRecording(int sourceRecordingId) =>
        _active.TryGetValue(sourceRecordingId, out var entry) && !entry.Process.HasExited ? entry.Recording : null;

    /// <summary>The chunk file FFmpeg is writing now: the newest one of an active recording.</summary>
    public string? GetCurrentChunkPath(int sourceRecordingId)
    {
        if (GetActiveSourceRecording(sourceRecordingId)?.BasePath is not { } dir || !Directory.Exists(dir))
            return null;
        return Directory.GetFiles(dir, ChunkPrefix + "*.ts").OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
    }
}
