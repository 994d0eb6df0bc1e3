/*
 * Streams a live source recording to one WebSocket client per source by piping the recording's
 * current chunk file into an FFmpeg process and forwarding FFmpeg's stdout as binary messages.
 * StreamToWebSocketAsync runs the session. It registers a per-source cancellation source in a
 * shared dictionary and starts FFmpeg together with a background feeder task for the current
 * chunk. It then pumps output through StreamFfmpegOutputAsync. When RecordingManager reports a new
 * chunk path, it notifies the client, cancels and awaits the feeder, stops FFmpeg, and starts a
 * fresh pair on the new file. CancelStreamsForSource and CancelAllStreams reach running sessions
 * through that same dictionary, under one lock.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using Catalog.Dashboard;

namespace RecorderLib.Recording;

/// <summary>
/// Manages real-time video streaming of active source recordings to WebSocket clients via FFmpeg.
/// The current chunk file of the source recording is fed to FFmpeg's stdin, and FFmpeg's
/// fragmented MP4 output is sent to the client. Chunk rotations restart FFmpeg.
/// </summary>
public class LiveVideoStreamManager
{
    /// <summary>
    /// 512 KiB has three uses: the size the feeder waits for, the header length it sends first, and
    /// how far back from the end it seeks for the live edge.
    /// </summary>
    private const int HeaderReadSize = 524288;
    /// <summary>
    /// A chunk that is non-empty but still under HeaderReadSize after this many seconds is fed from
    /// its start instead of waiting further.
    /// </summary>
    private const double HeaderWaitFallbackSeconds = 30;

    private readonly FfmpegHelper _ffmpegHelper;
    private readonly RecordingManager _recordingManager;
    private readonly CatalogLogger _log;
    /// <summary>
    /// Maps a source recording id to the linked cancellation source of the session registered for
    /// it, so each source has at most one entry; entries leave through the cancel methods or
    /// through the owning session's finally block.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _activeStreams = new();
    /// <summary>
    /// Guards every access to _activeStreams, since sessions and cancel calls run on different
    /// threads.
    /// </summary>
    private readonly object _activeStreamsLock = new();

    public LiveVideoStreamManager(FfmpegHelper ffmpegHelper, RecordingManager recordingManager, CatalogLogger log)
    {
        _ffmpegHelper = ffmpegHelper;
        _recordingManager = recordingManager;
        _log = log;
    }

    /// <summary>Cancel streams for a specific source recording (e.g., when recording stops).</summary>
    public void CancelStreamsForSource(int sourceRecordingId)
    {
        lock (_activeStreamsLock)
        {
            // Removing the entry right after cancelling lets a new client register at once, even
            // while the old session is still in its cleanup; that session's finally then finds no
            // entry of its own and leaves the dictionary alone.
            if (_activeStreams.TryGetValue(sourceRecordingId, out var cts))
            {
                _log.Debug($" Cancelling stream for source {sourceRecordingId}");
                cts.Cancel();
                _activeStreams.Remove(sourceRecordingId);
            }
        }
    }

    /// <summary>Cancel all active streams.</summary>
    public void CancelAllStreams()
    {
        lock (_activeStreamsLock)
        {
            // Cancels each registered session token, which makes each session loop exit and run
            // its own cleanup.
            _log.Debug($" Cancelling all {_activeStreams.Count} active streams");
            foreach (var cts in _activeStreams.Values)
            {
                cts.Cancel();
            }
            _activeStreams.Clear();
        }
    }

    /// <summary>
    /// Stream live video for an active source recording via FFmpeg stdin pipe + chunk rotation.
    /// Closes the WebSocket with an error if the source recording is not active.
    /// </summary>
    public async Task StreamToWebSocketAsync(WebSocket webSocket, int sourceRecordingId, CancellationToken ct)
    {
        // The activity check comes before registration, so an inactive source never gets a
        // dictionary entry.
        if (_recordingManager.GetActiveSourceRecording(sourceRecordingId) == null)
        {
            await CloseWithErrorAsync(webSocket, "Source recording is not active");
            return;
        }

        _log.Info($" Starting stream for source recording {sourceRecordingId}");

        // This token ends the session when the caller's token fires, when the client sends Close,
        // or when a cancel method is called on the registered entry.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Reject duplicate connections for the same source while a previous session is still alive.
        // The check and the registration share one lock, so two clients connecting at once can't
        // both pass.
        bool isDuplicate;
        lock (_activeStreamsLock)
        {
            // An entry whose token is already cancelled (a session still cleaning up) does not
            // count as a duplicate and is overwritten by the new session.
            isDuplicate = _activeStreams.TryGetValue(sourceRecordingId, out var existing) && !existing.IsCancellationRequested;
            if (!isDuplicate)
                _activeStreams[sourceRecordingId] = linkedCts;
        }
        if (isDuplicate)
        {
            _log.Debug($" Rejecting duplicate connection for source {sourceRecordingId}");
            await CloseWithErrorAsync(webSocket, "Stream already active for this source");
            return;
        }

        Process? ffmpegProcess = null;
        CancellationTokenSource? feederCts = null;
        Task? feederTask = null;
        string? currentInputPath = null;   // exact file path ffmpeg is consuming stdin from

        try
        {
            // A close message from the client cancels the linked token.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The received payload is discarded; the small buffer only drains frames,
                    // since this loop exists to notice a Close message or a socket error and
                    // cancel the session.
                    var recvBuf = new byte[128];
                    while (!linkedCts.Token.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                    {
                        var res =await webSocket.ReceiveAsync(new ArraySegment<byte>(recvBuf), linkedCts.Token);
                        if (res.MessageType == WebSocketMessageType.Close)
                        {
                            _log.Debug("WebSocket close received from client");
                            linkedCts.Cancel();
                            break;
                        }
                    }
                }
                catch (WebSocketException ex)
                {
                    _log.Debug($" WebSocket receive error: {ex.Message}");
                    linkedCts.Cancel();
                }
                catch (OperationCanceledException) { }
            }, linkedCts.Token);

            // Each pass resolves the chunk, restarts FFmpeg on rotation, pumps output until that
            // returns, and then pauses briefly.
            while (!linkedCts.Token.IsCancellationRequested && webSocket.State == WebSocketState.Open)
            {
                var chunkPath = _recordingManager.GetCurrentChunkPath(sourceRecordingId);

                // No usable chunk yet: poll every 500 ms; cancellation during the delay throws and
                // is caught below as a normal end.
                if (string.IsNullOrEmpty(chunkPath) || !File.Exists(chunkPath))
                {
                    await Task.Delay(500, linkedCts.Token);
                    continue;
                }

                // Detect a chunk rotation by comparing the exact file path ffmpeg is reading.
                if (chunkPath != currentInputPath)
                {
                    // On the first pass no process exists yet, so the restart notice and teardown
                    // happen only on later rotations.
                    if (ffmpegProcess != null)
                    {
                        _log.Debug($" Chunk changed to: {Path.GetFileName(chunkPath)}");

                        // Send restart notification to client
                        try
                        {
                            // Sent as a text frame, so the client can tell it apart from the
                            // binary video frames; a send failure is only logged, and the loop
                            // condition catches a dead socket.
                            var notification = System.Text.Encoding.UTF8.GetBytes("stream-restart");
                            await webSocket.SendAsync(
                                new ArraySegment<byte>(notification),
                                WebSocketMessageType.Text,
                                true,
                                linkedCts.Token);
                            _log.Debug("Sent stream-restart notification to client");
                        }
                        catch (Exception ex)
                        {
                            _log.Debug($" Failed to send restart notification: {ex.Message}");
                        }

                        // The old feeder is cancelled and awaited before FFmpeg is stopped, so it
                        // no longer writes to that process's stdin when the process is disposed.
                        feederCts?.Cancel();
                        if (feederTask != null)
                        {
                            try { await feederTask; } catch { }
                        }

                        await StopFfmpegAsync(ffmpegProcess);
                        ffmpegProcess = null;
                        feederTask = null;
                        feederCts?.Dispose();
                        feederCts = null;
                    }

                    currentInputPath = chunkPath;
                    ffmpegProcess = StartFfmpegFromStdin();
                    // CloseWithErrorAsync closes the socket, so the finally block below skips its
                    // own close.
                    if (ffmpegProcess == null)
                    {
                        await CloseWithErrorAsync(webSocket, "Failed to start FFmpeg");
                        return;
                    }

                    // Linked to the session token so session cancellation also stops the feeder,
                    // while a rotation can cancel this feeder alone.
                    feederCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
                    var feederCt = feederCts.Token;
                    // Copies for the lambda keep this feeder bound to the process and path in
                    // effect now, even after the outer variables are reassigned on a later
                    // rotation.
                    var capturedPath = currentInputPath;
                    var capturedProcess = ffmpegProcess;
                    feederTask = Task.Run(() => FeedFileToStdinAsync(
                        capturedProcess, capturedPath,
                        () => _recordingManager.GetCurrentChunkPath(sourceRecordingId),
                        feederCt), feederCt);
                }

                // Returns on stdout EOF, process exit, socket close, cancellation or an error;
                // after a rotation, the feeder closes stdin, FFmpeg drains and hits EOF, and the
                // next pass sees the new path.
                if (ffmpegProcess != null && !ffmpegProcess.HasExited)
                {
                    await StreamFfmpegOutputAsync(ffmpegProcess, webSocket, linkedCts.Token);
                }
                else
                {
                    // Clearing currentInputPath forces the next pass to start a new FFmpeg even if
                    // the chunk path has not changed.
                    if (ffmpegProcess != null && ffmpegProcess.HasExited)
                    {
                        _log.Debug($" FFmpeg exited with code {ffmpegProcess.ExitCode}");
                        feederCts?.Cancel();
                        ffmpegProcess.Dispose();
                        ffmpegProcess = null;
                        feederTask = null;
                        feederCts?.Dispose();
                        feederCts = null;
                        // force currentInputPath reset so the next iteration restarts
                        currentInputPath = null;
                    }
                }

                // Keeps the loop from spinning when the output pump returns immediately.
                await Task.Delay(100, linkedCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            _log.Debug("Cancelled");
        }
        catch (WebSocketException ex)
        {
            _log.Debug($" WebSocket error: {ex.Message}");
        }
        catch (Exception ex)
        {
            _log.Debug($" Error: {ex.Message}");
        }
        finally
        {
            lock (_activeStreamsLock)
            {
                // Only this session's own entry is removed; if a cancel call already removed it,
                // or a newer session replaced it, the dictionary is left alone.
                if (_activeStreams.TryGetValue(sourceRecordingId, out var cts) && cts == linkedCts)
                {
                    _activeStreams.Remove(sourceRecordingId);
                }
            }

            // Teardown order is feeder first, then FFmpeg, then the socket, so nothing writes into
            // a process or socket that is already closed.
            feederCts?.Cancel();
            if (feederTask != null)
            {
                try { await feederTask; } catch { }
            }
            feederCts?.Dispose();

            if (ffmpegProcess != null)
            {
                _log.Debug("Cleaning up FFmpeg process");
                await StopFfmpegAsync(ffmpegProcess);
            }

            try
            {
                if (webSocket.State == WebSocketState.Open)
                {
                    // CancellationToken.None is used because linkedCts may already be cancelled
                    // here, which would abort the close handshake.
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Stream ended", CancellationToken.None);
                }
            }
            catch { }

            _log.Debug($" Stream ended for source recording {sourceRecordingId}");
        }
    }

    /// <summary>
    /// Start FFmpeg reading from stdin pipe with MP4 fragmentation for streaming.
    /// - Uses fragmented MP4 format which works better with pipes
    /// </summary>
    private Process? StartFfmpegFromStdin()
    {
        // Reads MPEG-TS from stdin, copies the video stream without re-encoding, and drops audio.
        // It writes fragmented MP4 to stdout: empty_moov puts an initial moov box first,
        // frag_keyframe starts fragments at keyframes, and frag_duration is in microseconds, so
        // 100000 is 0.1 s.
        var streamArgs = "-probesize 1000000 -analyzeduration 2000000 -fflags +genpts+discardcorrupt+nobuffer -f mpegts -i pipe:0 " +
                         "-c:v copy -an -f mp4 -movflags frag_keyframe+empty_moov+default_base_moof -frag_duration 100000 " +
                         "pipe:1";
        try
        {
            // Each stderr line goes through the filter, and only non-null results are logged.
            var streamFilter = new FfmpegOutputFilter("LiveVideoStream:FFmpeg");
            var process = _ffmpegHelper.StartFfmpegProcess(streamArgs, null,
                stdErrLog: line =>
                                {
                                    var filtered = streamFilter.Filter(line);
                                    if (filtered != null) _log.Debug(filtered);
                                },
                exitedCallback: code => _log.Debug($"[FFmpeg] Exited with code {code}"),
                redirectStdin: true);

            _log.Debug("FFmpeg started (reading from stdin)");
            return process;
        }
        catch (Exception ex)
        {
            _log.Debug($" Failed to start FFmpeg: {ex.Message}");
            // A null return tells the session loop to close the socket with an error.
            return null;
        }
    }

    /// <summary>
    /// Two-phase read: Phase 1 sends the first 512KB (mpegts PAT/PMT for format detection),
    /// Phase 2 seeks near the end and streams to live edge.
    /// Polls every 500ms if file has fewer than 512KB.
    /// </summary>
    private async Task FeedFileToStdinAsync(
        Process ffmpegProcess,
        string filePath,
        Func<string?> getCurrentChunkPath,
        CancellationToken ct)
    {
        // 64 KiB per read, so the 512 KiB header takes eight passes of the header loop.
        var buffer = new byte[65536];
        FileStream? fileStream = null;

        try
        {
            var stdinStream = ffmpegProcess.StandardInput.BaseStream;

            // FileShare.ReadWrite is needed because the recorder still has the chunk open for
            // writing; a narrower share mode would make this open fail.
            fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan);

            var waitStart = DateTime.UtcNow;
            // The wait ends when the file reaches HeaderReadSize, when a non-empty file passes the
            // fallback timeout, on rotation (the method returns and the finally closes stdin), or
            // on cancellation or FFmpeg exit.
            while (!ct.IsCancellationRequested && !ffmpegProcess.HasExited)
            {
                var fileLength = fileStream.Length;

                if (fileLength >= HeaderReadSize)
                {
                    _log.Debug($" File reached {fileLength}B, starting two-phase read");
                    break;
                }

                // An empty file never triggers the fallback, so waiting continues until data
                // arrives or the chunk rotates.
                if (fileLength > 0 && (DateTime.UtcNow - waitStart).TotalSeconds > HeaderWaitFallbackSeconds)
                {
                    _log.Debug($" Wait timeout, file has {fileLength}B, reading from beginning");
                    break;
                }

                if (getCurrentChunkPath() != filePath)
                {
                    _log.Debug("Chunk changed while waiting for data");
                    return;
                }

                await Task.Delay(500, ct);
            }

            // The length is read again because the file may have grown since the wait loop last
            // checked it.
            var fileLen = fileStream.Length;
            if (fileLen >= HeaderReadSize)
            {
                int headerBytesRemaining = HeaderReadSize;
                while (headerBytesRemaining > 0 && !ct.IsCancellationRequested)
                {
                    var toRead = Math.Min(headerBytesRemaining, buffer.Length);
                    var bytesRead = await fileStream.ReadAsync(buffer.AsMemory(0, toRead), ct);
                    if (bytesRead == 0) break;

                    await stdinStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    headerBytesRemaining -= bytesRead;
                }

                // For a 3,000,000-byte file, this sends bytes 0 to 524287, then seeks to 3,000,000
                // - 524,288 = 2,475,712 and skips the middle. For a 700,000-byte file, 700,000 -
                // 524,288 = 175,712 is below 524,288, so the seek stays at 524,288 and no bytes
                // are skipped.
                var seekPosition = Math.Max(HeaderReadSize, fileLen - HeaderReadSize);
                fileStream.Seek(seekPosition, SeekOrigin.Begin);
                _log.Debug($" Two-phase read: sent {HeaderReadSize}B header, seeked to {seekPosition} (file size: {fileLen})");
            }
            else
            {
                _log.Debug($" Small file ({fileLen}B), reading from beginning");
            }

            while (!ct.IsCancellationRequested && !ffmpegProcess.HasExited)
            {
                // On rotation the loop breaks into the finally, and closing stdin lets FFmpeg
                // finish the old input and reach stdout EOF.
                if (getCurrentChunkPath() != filePath)
                {
                    _log.Debug("Chunk changed, stopping stdin feeder");
                    break;
                }

                var bytesRead = 0;
                try
                {
                    // At the end of a growing file the read returns 0, and the 20 ms delay below
                    // makes the loop follow the tail as the recorder appends.
                    bytesRead = await fileStream.ReadAsync(buffer, ct);

                    if (bytesRead > 0)
                    {
                        await stdinStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    }
                }
                catch (IOException ex)
                {
                    // bytesRead stays 0 here, so the loop waits 20 ms and retries the read instead
                    // of ending the feed.
                    _log.Debug($" File read error (will retry): {ex.Message}");
                }

                if (bytesRead == 0) await Task.Delay(20, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Debug($" Stdin feeder error: {ex.Message}");
        }
        finally
        {
            fileStream?.Dispose();
            try
            {
                _log.Debug("Closing FFmpeg stdin");
                // Runs on every exit path, including rotation, cancellation and errors, so FFmpeg
                // always receives end of input from this feeder.
                ffmpegProcess.StandardInput.Close();
            }
            catch { }
        }
    }

    /// <summary>Read FFmpeg stdout and send to WebSocket.</summary>
    private async Task StreamFfmpegOutputAsync(Process process, WebSocket webSocket, CancellationToken ct)
    {
        var buffer = new byte[65536];
        var keepaliveMessage = System.Text.Encoding.UTF8.GetBytes("keepalive");
        var lastKeepalive = DateTime.UtcNow;
        var hasReceivedData = false;

        try
        {
            var stream = process.StandardOutput.BaseStream;

            while (!ct.IsCancellationRequested && webSocket.State == WebSocketState.Open && !process.HasExited)
            {
                // Each read gets its own 1-second timeout. The filtered catch handles only that
                // timeout; a session cancellation fails the filter and ends the method through the
                // outer catch.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(1000);

                int bytesRead;
                try
                {
                    bytesRead = await stream.ReadAsync(buffer, readCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    if (webSocket.State != WebSocketState.Open)
                    {
                        _log.Debug("WebSocket closed during read");
                        return;
                    }

                    // Keepalives go out only before the first video byte, at most every 5 s
                    // measured from method entry; a failed send ends the method.
                    if (!hasReceivedData && (DateTime.UtcNow - lastKeepalive).TotalSeconds >= 5)
                    {
                        try
                        {
                            await webSocket.SendAsync(
                                new ArraySegment<byte>(keepaliveMessage),
                                WebSocketMessageType.Text,
                                true,
                                ct);
                            lastKeepalive = DateTime.UtcNow;
                        }
                        catch
                        {
                            return;
                        }
                    }
                    continue;
                }

                // EOF on stdout, typically after FFmpeg has consumed a closed stdin.
                if (bytesRead == 0)
                {
                    _log.Debug("FFmpeg stdout EOF");
                    break;
                }

                if (!hasReceivedData)
                {
                    hasReceivedData = true;
                    _log.Debug("First data from FFmpeg, streaming to client");
                }

                // Each read becomes one complete binary message of up to 64 KiB, cut wherever the
                // read ended rather than at MP4 box boundaries.
                await webSocket.SendAsync(
                    new ArraySegment<byte>(buffer, 0, bytesRead),
                    WebSocketMessageType.Binary,
                    true,
                    ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are logged but not rethrown; the session loop decides from socket and process
            // state what to do next.
            _log.Debug($" Error streaming: {ex.Message}");
        }
    }

    /// <summary>Stop FFmpeg process.</summary>
    private async Task StopFfmpegAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                _log.Debug("Stopping FFmpeg process...");
                // Closes our end of stdout, then gives FFmpeg 500 ms to exit on its own before
                // killing its whole process tree.
                try { process.StandardOutput.Close(); } catch { }

                if (!process.WaitForExit(500))
                {
                    _log.Debug("Force killing FFmpeg");
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex)
                    {
                        _log.Debug($" Kill failed: {ex.Message}");
                    }
                }

                // The final wait of up to 2 s runs on the thread pool, so the blocking wait does
                // not hold the awaiting caller.
                await Task.Run(() => process.WaitForExit(2000));
            }
            _log.Debug($" FFmpeg stopped (exited: {process.HasExited})");
        }
        catch (Exception ex)
        {
            _log.Debug($" Error stopping FFmpeg: {ex.Message}");
        }
        finally
        {
            // The process is disposed on every path, so callers must drop their reference
            // afterwards, as the session loop does by setting it to null.
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Logs the reason and closes with InvalidPayloadData, passing the message as the close
    /// description; a socket that is no longer open is left as it is.
    /// </summary>
    private async Task CloseWithErrorAsync(WebSocket webSocket, string message)
    {
        _log.Debug($" Closing with error: {message}");
        if (webSocket.State == WebSocketState.Open)
        {
            await webSocket.CloseAsync(WebSocketCloseStatus.InvalidPayloadData, message, CancellationToken.None);
        }
    }
}
