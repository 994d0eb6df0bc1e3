/*
 * Builds the combined video files for a finished recording session once every one of its chunks
 * has been handled by the chunk stage. ProcessSessionAsync marks the session as processing and
 * polls the database until no chunk is left unprocessed. It then reloads the session's source
 * recordings and, depending on the session flags, overlays a picture-in-picture source onto the
 * primary video and mixes audio sources into it, chunk by chunk, through ffmpeg. Each ffmpeg run
 * writes to a temporary path that is only promoted to the real output on success. A failure in one
 * chunk is collected and reported without stopping the others, and the session's final status,
 * error text and time are saved at the end. ProcessPendingSessionsAsync restarts sessions left
 * pending or processing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Sources;
using Catalog.Dashboard;

namespace RecorderLib.Recording
{
    public class SessionPostProcessor : IDisposable
    {
        /// <summary>
        /// Scope factory, so each session run resolves its own database context rather than sharing
        /// one across concurrent runs.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly RecorderEventBus _eventBus;
        private readonly FfmpegHelper _ffmpegHelper;
        private readonly CatalogLogger _log;

        // Pair clock skew larger than this is treated as garbage and the
        // source-level offsets are used instead: cameras wake at slightly
        // different times, but never by minutes.
        private const double MaxPlausibleSkewSeconds = 300.0;

        public SessionPostProcessor(
            IServiceScopeFactory scopeFactory,
            RecorderEventBus eventBus,
            FfmpegHelper ffmpegHelper,
            CatalogLogger log)
        {
            _scopeFactory = scopeFactory;
            _eventBus = eventBus;
            _ffmpegHelper = ffmpegHelper;
            _log = log;
        }

        /// <summary>
        /// Any exception from the wait, the reload or the merge steps lands in the outer catch,
        /// which marks the session failed. Per-chunk ffmpeg errors are caught inside the merge
        /// helpers and only end up in the error text. The status is "completed" even when some
        /// chunks failed.
        /// </summary>
        public async Task ProcessSessionAsync(int sessionId)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();

            var session = await db.Sessions
                .FirstOrDefaultAsync(s => s.Id == sessionId);

            if (session == null)
            {
                _log.Error($"Session {sessionId} not found");
                return;
            }

            // This is saved before any work starts so that a run cut short leaves "processing"
            // behind, and ProcessPendingSessionsAsync picks that status up again.
            session.PostProcessingStatus = "processing";
            await db.SaveChangesAsync();

            _log.Debug($"Post-processing session {sessionId}");
            _eventBus.EmitSessionPostProcessingStarted(sessionId);

            try
            {
                // Wait for all chunks to be processed by ChunkPostProcessor
                await WaitForSessionChunksProcessedAsync(db, sessionId);

                // Reload chunks after waiting
                await db.SourceRecordings
                    .Where(sr => sr.SessionId == sessionId)
                    .Include(sr => sr.Chunks)
                    .LoadAsync();

                // Only the first primary and the first overlay recording are used if several carry
                // the flag. The audio match ignores case, so "Audio" and "AUDIO" also count.
                var primary = session.SourceRecordings.FirstOrDefault(sr => sr.IsPrimary);
                var overlay = session.SourceRecordings.FirstOrDefault(sr => sr.IsOverlay);
                var audioSources = session.SourceRecordings
                    .Where(sr => sr.SourceType.Equals("audio", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var errors = new List<string>();

                if (session.AutoMergeOverlay && primary != null && overlay != null)
                {
                    _log.Info($"Merging overlay for session {sessionId}");
                    await MergeOverlayChunksAsync(db, session, primary, overlay, errors);
                }

                // Audio is added to the primary chunk's own video file, not to the overlay result
                // from the step above.
                if (session.AutoMergeAudio && primary != null && audioSources.Count > 0)
                {
                    _log.Info($"Merging audio to video for session {sessionId}");
                    await MergeAudioToVideoAsync(db, session, primary, audioSources, errors);
                }

                // The merge helpers only set path properties on tracked chunk entities. This
                // single save persists those paths together with the session status.
                session.PostProcessingStatus = "completed";
                // Only the first ten messages are stored, joined by "; ". The warning below still
                // reports the full count, so 14 failures log "14 error(s)" but store ten messages.
                session.PostProcessingError = errors.Count > 0
                    ? string.Join("; ", errors.Take(10))
                    : null;
                session.PostProcessedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();

                if (errors.Count > 0)
                {
                    _log.Warn($"Session {sessionId} post-processing completed with {errors.Count} error(s)");
                }
                else
                {
                    _log.Debug($"Session {sessionId} post-processing complete");
                }

                _eventBus.EmitSessionPostProcessingCompleted(sessionId);
            }
            catch (Exception ex)
            {
                _log.Error($"Session {sessionId} post-processing failed: {ex.Message}");

                session.PostProcessingStatus = "failed";
                session.PostProcessingError = ex.Message;
                session.PostProcessedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();

                _eventBus.EmitSessionPostProcessingFailed(sessionId, ex.Message);
            }
        }

        /// <summary>
        /// Reads the IDs in its own scope, then starts every session on the thread pool without
        /// awaiting it. The method returns as soon as all are queued, and each run creates its own
        /// scope and context.
        /// </summary>
        public async Task ProcessPendingSessionsAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RecorderDbContext>();

            var pendingSessions = await db.Sessions
                .Where(s => s.PostProcessingStatus == "pending" || s.PostProcessingStatus == "processing")
                .Select(s => s.Id)
                .ToListAsync();

            if (pendingSessions.Count == 0)
            {
                _log.Debug("No pending sessions to process");
                return;
            }

            _log.Info($"Found {pendingSessions.Count} sessions pending post-processing");

            foreach (var sessionId in pendingSessions)
            {
                _log.Info($"Queuing session {sessionId} for post-processing recovery");
                // The discard makes this fire-and-forget. ProcessSessionAsync catches its own
                // exceptions after the status update and records them on the session instead of
                // throwing.
                _ = Task.Run(() => ProcessSessionAsync(sessionId));
            }
        }

        /// <summary>
        /// Pairs chunks by Sequence number. A primary chunk with no overlay chunk of the same
        /// Sequence, or with either file missing, is skipped without adding an error.
        /// </summary>
        private async Task MergeOverlayChunksAsync(
            RecorderDbContext db,
            Session session,
            SourceRecording primary,
            SourceRecording overlay,
            List<string> errors)
        {
            var primaryChunks = primary.Chunks.OrderBy(c => c.Sequence).ToList();
            var overlayChunks = overlay.Chunks.OrderBy(c => c.Sequence).ToList();

            foreach (var primaryChunk in primaryChunks)
            {
                var overlayChunk = overlayChunks.FirstOrDefault(c => c.Sequence == primaryChunk.Sequence);
                if (overlayChunk == null) continue;

                // The 1 fps version is preferred when it exists. The output names derive from
                // OriginalPath, or from the file read when no original is kept.
                var primaryPath = primaryChunk.OneFpsPath ?? primaryChunk.OriginalPath;
                var overlayPath = overlayChunk.OneFpsPath ?? overlayChunk.OriginalPath;

                if (string.IsNullOrEmpty(primaryPath) || !File.Exists(primaryPath) ||
                    string.IsNullOrEmpty(overlayPath) || !File.Exists(overlayPath))
                {
                    _log.Debug($"Skipping overlay merge for chunk {primaryChunk.Id} - files not found");
                    continue;
                }

                var outputDir = Path.GetDirectoryName(primaryPath)!;
                var baseFileName = Path.GetFileNameWithoutExtension(primaryChunk.OriginalPath ?? primaryPath);
                // For an OriginalPath of cam_0003.ts this gives cam_0003_merged.ts and
                // cam_0003_merged_32x.ts. They go in the directory of the file actually read,
                // which may be the 1 fps file's directory.
                var mergedPath = Path.Combine(outputDir, $"{baseFileName}_merged.ts");
                var mergedSpeedupPath = Path.Combine(outputDir, $"{baseFileName}_merged_32x.ts");

                try
                {
                    // Per-chunk timestamps are used first. The source-level offsets only come in
                    // through the fallback inside ComputePairOffsets.
                    var (primaryAbsoluteOffset, overlayAbsoluteOffset) = ComputePairOffsets(
                        primaryChunk.RecordedAt, primary.OffsetSeconds,
                        overlayChunk.RecordedAt, overlay.OffsetSeconds);

                    await MergeOverlayAsync(
                        primaryPath,
                        overlayPath,
                        mergedPath,
                        primaryAbsoluteOffset,
                        overlayAbsoluteOffset);

                    // The path is recorded only if the file exists after the run. The speedup is
                    // made from the merged output, so it is never attempted when the merge
                    // produced nothing.
                    if (File.Exists(mergedPath))
                    {
                        primaryChunk.MergedPath = mergedPath;

                        if (session.Create32xSpeedup)
                        {
                            await Generate32xSpeedupAsync(mergedPath, mergedSpeedupPath);
                            if (File.Exists(mergedSpeedupPath))
                            {
                                primaryChunk.MergedSpeedupPath = mergedSpeedupPath;
                            }
                        }

                        _eventBus.EmitChunkMerged(
                            primaryChunk.SessionId,
                            primaryChunk.Id,
                            mergedPath,
                            File.Exists(mergedSpeedupPath) ? mergedSpeedupPath : null);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Overlay merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                    errors.Add($"Overlay merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                    _eventBus.EmitChunkMergeFailed(primaryChunk.SessionId, primaryChunk.Id, ex.Message);
                }
            }
        }

        /// <summary>
        /// Converts the two chunks' RecordedAt timestamps into the FFmpeg input
        /// offsets used to line the two streams up.
        /// A -itsoffset delays the stream it is applied to, so the EARLIER
        /// source gets offset 0 and the later one gets the delta. Missing
        /// timestamps or skew beyond the plausibility cap fall back to the
        /// source-level OffsetSeconds values.
        /// </summary>
        private static (double Primary, double Overlay) ComputePairOffsets(
            DateTime aRecordedAt, double aSourceOffset,
            DateTime bRecordedAt, double bSourceOffset)
        {
            // A positive delta means the second (overlay) chunk started later.
            var deltaSeconds = (bRecordedAt - aRecordedAt).TotalSeconds;
            // A default DateTime means the timestamp was never set. A delta of 400 s exceeds the
            // 300 s cap. In both cases the source offsets are returned unchanged.
            if (aRecordedAt == default || bRecordedAt == default ||
                Math.Abs(deltaSeconds) > MaxPlausibleSkewSeconds)
            {
                return (aSourceOffset, bSourceOffset);
            }

            // Overlay started 2.5 s after primary: delta 2.5 gives (0, 2.5), so only the overlay
            // is delayed. Overlay started 1.2 s earlier: delta -1.2 gives (1.2, 0), so the primary
            // is delayed instead.
            return deltaSeconds < 0
                ? (-deltaSeconds, 0d)
                : (0d, deltaSeconds);
        }

        /// <summary>
        /// Draws the second input scaled down in the bottom-right corner of the first and
        /// re-encodes the video with no audio track. A failed run is turned into an exception for
        /// the caller's per-chunk catch.
        /// </summary>
        private async Task MergeOverlayAsync(
            string primaryPath,
            string overlayPath,
            string outputPath,
            double primaryOffset,
            double overlayOffset)
        {
            // Write to a sibling temp path and promote it to the output path
            // only when the run succeeded.
            var tempPath = FfmpegOutputFile.TempPathFor(outputPath);
            var config = PostProcessingConfig.Default;
            // ih here is the overlay's own height, so a 1080-line overlay becomes 216 lines high.
            // The -1 keeps its aspect ratio.
            var overlayScale = "scale=-1:ih/5";
            // Places the overlay 20 pixels from the right and bottom edges of the main video.
            var overlayPosition = "W-w-20:H-h-20";

            var args = "-y";

            // -itsoffset applies to the -i that follows it, so it must come just before that
            // input. An offset of zero or less adds no option, and 2.5 is written as 2.500.
            if (primaryOffset > 0)
            {
                args += $" -itsoffset {primaryOffset:F3}";
            }
            args += $" -i \"{primaryPath}\"";

            if (overlayOffset > 0)
            {
                args += $" -itsoffset {overlayOffset:F3}";
            }
            args += $" -i \"{overlayPath}\"";

            // eof_action=pass keeps the main video playing alone if the overlay input ends first.
            args += $" -filter_complex \"[1:v]{overlayScale}[pip];[0:v][pip]overlay={overlayPosition}:eof_action=pass\"";
            args += $" -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf}";
            args += " -pix_fmt yuv420p -profile:v high -g 60";
            // The buffer size is four times the rate cap, both in kilobits.
            args += $" -maxrate {config.MaxBitrate}K -bufsize {config.MaxBitrate * 4}K";
            args += $" -an";
            args += $" -f mpegts \"{tempPath}\"";

            _log.Debug($"Merging overlay: ffmpeg {args}");

            // The run is synchronous. The await below only fits the async signature, so the
            // calling thread is held for the whole ffmpeg run.
            var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, true);

            if (!FfmpegOutputFile.Commit(result, tempPath, outputPath))
            {
                throw new InvalidOperationException($"Overlay merge failed (exit {result.ExitCode}): {result.Stderr}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Works like the overlay merge, but each primary chunk can take several audio chunks.
        /// These are the chunks with the same Sequence in each audio source whose original file
        /// exists. Chunks with no video or no audio are skipped silently.
        /// </summary>
        private async Task MergeAudioToVideoAsync(
            RecorderDbContext db,
            Session session,
            SourceRecording primary,
            List<SourceRecording> audioSources,
            List<string> errors)
        {
            var primaryChunks = primary.Chunks.OrderBy(c => c.Sequence).ToList();

            foreach (var primaryChunk in primaryChunks)
            {
                var videoPath = primaryChunk.OneFpsPath ?? primaryChunk.OriginalPath;
                if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
                {
                    _log.Debug($"Skipping audio merge for chunk {primaryChunk.Id} - video not found");
                    continue;
                }

                var audioChunks = new List<(Chunk chunk, double offset)>();
                foreach (var audioSource in audioSources)
                {
                    var audioChunk = audioSource.Chunks.FirstOrDefault(c => c.Sequence == primaryChunk.Sequence);
                    if (audioChunk?.OriginalPath != null && File.Exists(audioChunk.OriginalPath))
                    {
                        // The source-level offset goes in first. The timestamp block below
                        // replaces it only when every timestamp is usable.
                        audioChunks.Add((audioChunk, audioSource.OffsetSeconds));
                    }
                }

                if (audioChunks.Count == 0)
                {
                    _log.Debug($"No audio chunks found for chunk {primaryChunk.Id}");
                    continue;
                }

                // Per-chunk RecordedAt timestamps give the offsets relative to
                // the primary chunk; the source-level OffsetSeconds is only the
                // fallback when absolute timestamps are missing or implausible.
                var primaryOffset = primary.OffsetSeconds;
                // All or nothing. If the primary or any audio chunk lacks a timestamp, or any
                // delta exceeds the cap, every entry keeps its source offset. Otherwise an audio
                // chunk starting 0.8 s after the primary gets offset 0.8 and the video gets 0.
                if (primaryChunk.RecordedAt != default)
                {
                    var deltas = audioChunks.Select(a => (a.chunk.RecordedAt - primaryChunk.RecordedAt).TotalSeconds).ToList();
                    if (audioChunks.All(a => a.chunk.RecordedAt != default))
                    {
                        if (deltas.All(d => Math.Abs(d) <= MaxPlausibleSkewSeconds))
                        {
                            primaryOffset = 0;
                            audioChunks = audioChunks.Select((a, i) => (a.chunk, deltas[i])).ToList();
                        }
                    }
                }

                var outputDir = Path.GetDirectoryName(videoPath)!;
                var baseFileName = Path.GetFileNameWithoutExtension(primaryChunk.OriginalPath ?? videoPath);
                var withAudioPath = Path.Combine(outputDir, $"{baseFileName}_audio.ts");
                var withAudioSpeedupPath = Path.Combine(outputDir, $"{baseFileName}_audio_32x.ts");

                try
                {
                    await AddAudioToVideoAsync(
                        videoPath,
                        audioChunks,
                        withAudioPath,
                        primaryOffset);

                    if (File.Exists(withAudioPath))
                    {
                        primaryChunk.WithAudioPath = withAudioPath;

                        if (session.Create32xSpeedup)
                        {
                            await Generate32xWithAudioSpeedupAsync(withAudioPath, withAudioSpeedupPath);
                            if (File.Exists(withAudioSpeedupPath))
                            {
                                primaryChunk.WithAudioSpeedupPath = withAudioSpeedupPath;
                            }
                        }

                        _eventBus.EmitChunkAudioMerged(
                            primaryChunk.SessionId,
                            primaryChunk.Id,
                            withAudioPath,
                            File.Exists(withAudioSpeedupPath) ? withAudioSpeedupPath : null);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Audio merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                    errors.Add($"Audio merge failed for chunk {primaryChunk.Id}: {ex.Message}");
                    _eventBus.EmitChunkAudioMergeFailed(primaryChunk.SessionId, primaryChunk.Id, ex.Message);
                }
            }
        }

        /// <summary>
        /// Offsets are rebased so the earliest stream starts at zero, and later streams are padded
        /// or delayed. Stream copy is used only when nothing needs shifting and there is exactly
        /// one audio input.
        /// </summary>
        private async Task AddAudioToVideoAsync(
            string videoPath,
            List<(Chunk chunk, double offset)> audioChunks,
            string outputPath,
            double videoOffset)
        {
            // Temp-then-promote so a failed ffmpeg run never overwrites the
            // previously good merged file.
            var tempPath = FfmpegOutputFile.TempPathFor(outputPath);
            var config = PostProcessingConfig.Default;

            // Calculate absolute offsets: min offset becomes 0
            double minOffset = audioChunks.Select(a => a.offset).Concat(new[] { videoOffset }).Min();
            double videoDelay = videoOffset - minOffset;

            var adjustedAudioChunks = audioChunks
                .Select(a => (a.chunk, offset: a.offset - minOffset))
                .ToList();

            // Build ffmpeg filter_complex
            var args = $"-y";
            args += $" -i \"{videoPath}\"";

            // Audio inputs are numbered from 1 in list order. The filter indices below depend on
            // this order.
            foreach (var (chunk, _) in adjustedAudioChunks)
            {
                args += $" -i \"{chunk.OriginalPath}\"";
            }

            // Check if we need complex filtering
            var needsComplex = videoDelay > 0 || !adjustedAudioChunks.All(a => a.offset == 0);

            if (!needsComplex && adjustedAudioChunks.Count == 1)
            {
                // Simple case: one audio, no offsets - use stream copy
                args += " -c:v copy -c:a copy";
                args += $" -map 0:v:0 -map 1:a:0";
            }
            else
            {
                var filterParts = new List<string>();
                var mapParts = new List<string>();

                if (videoDelay > 0)
                {
                    // The cast truncates toward zero, so 0.5 s becomes 500 ms and 0.0004 s becomes
                    // 0.
                    var videoDelayMs = (int)(videoDelay * 1000);
                    // tpad pads the start of the video, which is why the video is re-encoded below
                    // whenever a delay exists.
                    filterParts.Add($"[0:v]tpad=start_duration={videoDelayMs}ms[v]");
                }

                for (int i = 0; i < adjustedAudioChunks.Count; i++)
                {
                    var (_, offset) = adjustedAudioChunks[i];
                    var inputIndex = i + 1;

                    if (offset > 0)
                    {
                        var offsetMs = (int)(offset * 1000);
                        // adelay takes one delay per channel separated by |. Two values cover the
                        // first two channels, so 2.0 s gives adelay=2000|2000.
                        filterParts.Add($"[{inputIndex}:a]adelay={offsetMs}|{offsetMs}[a{i}]");
                        mapParts.Add($"[a{i}]");
                    }
                    else
                    {
                        mapParts.Add($"[{inputIndex}:a]");
                    }
                }

                // With several inputs, the delayed labels and raw inputs are mixed into one
                // [aout], which replaces all entries in mapParts. With a single input, mapParts
                // holds just its one entry.
                if (adjustedAudioChunks.Count > 1)
                {
                    var amixInputs = string.Join("", mapParts);
                    filterParts.Add($"{amixInputs}amix=inputs={adjustedAudioChunks.Count}[aout]");
                    mapParts.Clear();
                    mapParts.Add("[aout]");
                }

                args += $" -filter_complex \"{string.Join(";", filterParts)}\"";

                if (videoDelay > 0)
                {
                    args += $" -map \"[v]\"";
                }
                else
                {
                    args += $" -map 0:v:0";
                }

                // A filter output ("[a0]", "[aout]") is mapped by its label in brackets; only an
                // unfiltered "[1:a]" loses them and becomes the stream specifier "1:a".
                args += $" -map \"{(mapParts[0].Contains(':') ? mapParts[0].TrimStart('[').TrimEnd(']') : mapParts[0])}\"";

                // Filtered video cannot be stream-copied, so only the padded case re-encodes. The
                // audio is always re-encoded to AAC because it may have been delayed or mixed.
                if (videoDelay > 0)
                {
                    args += $" -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf}";
                    args += " -pix_fmt yuv420p -profile:v high -g 60";
                    args += $" -maxrate {config.MaxBitrate}K -bufsize {config.MaxBitrate * 4}K";
                }
                else
                {
                    args += " -c:v copy";
                }
                args += " -c:a aac -b:a 128k";
            }

            args += $" -f mpegts \"{tempPath}\"";

            _log.Debug($"Adding audio to video: ffmpeg {args}");

            var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, true);

            if (!FfmpegOutputFile.Commit(result, tempPath, outputPath))
            {
                throw new InvalidOperationException($"Audio merge failed (exit {result.ExitCode}): {result.Stderr}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// A failure here is only logged, not thrown, so the merged file is still kept and no error
        /// is added for the chunk.
        /// </summary>
        private async Task Generate32xSpeedupAsync(string inputPath, string outputPath)
        {
            // Best-effort artifact, but temp-then-promote all the same so a
            // failed run leaves no partial file at the output path.
            var tempPath = FfmpegOutputFile.TempPathFor(outputPath);
            var config = PostProcessingConfig.Default;
            // setpts=PTS/32 squeezes the timeline 32 times, so 320 s of input plays in 10 s. -g
            // 320 puts a keyframe every 10 s of output at 32 fps.
            var args = $"-y -analyzeduration 100M -i \"{inputPath}\" " +
                       $"-r 32 -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
                       $"-pix_fmt yuv420p -profile:v high -filter:v \"setpts=PTS/32\" " +
                       $"-maxrate 5M -bufsize 20M -g 320 " +
                       $"-an \"{tempPath}\"";

            var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, true);

            if (!FfmpegOutputFile.Commit(result, tempPath, outputPath))
            {
                _log.Error($"32x speedup failed (exit {result.ExitCode}): {result.Stderr}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Same as the silent speedup, but the audio is sped up by the same factor with atempo and
        /// encoded to MP3 instead of being dropped.
        /// </summary>
        private async Task Generate32xWithAudioSpeedupAsync(string inputPath, string outputPath)
        {
            var tempPath = FfmpegOutputFile.TempPathFor(outputPath);
            var config = PostProcessingConfig.Default;
            var args = $"-y -analyzeduration 100M -i \"{inputPath}\" " +
                       $"-r 32 -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
                       $"-pix_fmt yuv420p -profile:v high -filter:v \"setpts=PTS/32\" " +
                       $"-af \"atempo=32\" " +
                       $"-maxrate 5M -bufsize 20M -g 320 " +
                       $"-c:a libmp3lame -q:a 1 \"{tempPath}\"";

            var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, args, 600000, true);

            if (!FfmpegOutputFile.Commit(result, tempPath, outputPath))
            {
                _log.Error($"32x with audio speedup failed (exit {result.ExitCode}): {result.Stderr}");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Polls the chunk table once a second. A failed chunk counts as done, so a session with
        /// failed chunks still proceeds to the merge steps.
        /// </summary>
        private async Task WaitForSessionChunksProcessedAsync(RecorderDbContext db, int sessionId, int maxStallSeconds = 600)
        {
            // Wait until all chunks for this session are processed or failed.
            // The timeout acts as a *stall* detector (no progress at all for
            // this long) rather than a cap on total wall time.
            var lastCount = int.MaxValue;
            var lastProgressAt = DateTime.UtcNow;
            // MinValue forces the first waiting message to log at once; after that, messages
            // appear at most every 30 s.
            DateTime lastLogTime = DateTime.MinValue;

            while (true)
            {
                var unprocessedCount = await db.Chunks
                    .Where(c => c.SessionId == sessionId && !c.IsProcessed && !c.IsFailed)
                    .CountAsync();

                if (unprocessedCount == 0)
                {
                    _log.Debug($"All chunks for session {sessionId} are processed");
                    return;
                }

                // Only a drop in the count resets the stall clock. A count that grows because new
                // chunks arrive does not. For example, 5 chunks left unchanged for more than 600 s
                // raise the TimeoutException, and the caller marks the session failed.
                if (unprocessedCount < lastCount)
                {
                    lastCount = unprocessedCount;
                    lastProgressAt = DateTime.UtcNow;
                }

                if ((DateTime.UtcNow - lastProgressAt).TotalSeconds > maxStallSeconds)
                {
                    _log.Error($"Chunk processing stalled for session {sessionId}: {unprocessedCount} chunk(s) still unprocessed after {maxStallSeconds}s without progress");
                    throw new TimeoutException($"Chunk processing stalled: {unprocessedCount} chunk(s) still unprocessed after {maxStallSeconds}s without progress");
                }

                if ((DateTime.UtcNow - lastLogTime).TotalSeconds >= 30)
                {
                    _log.Debug($"Waiting for {unprocessedCount} chunk(s) to be processed for session {sessionId}...");
                    lastLogTime = DateTime.UtcNow;
                }

                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Holds no resources of its own, and the injected services are not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
