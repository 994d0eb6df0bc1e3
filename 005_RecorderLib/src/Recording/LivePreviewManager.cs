using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Catalog.Dashboard;
using RecorderLib.Sources;

namespace RecorderLib.Recording;

/// <summary>
/// Manages live preview streams for video and audio from recording sources.
/// Supports video preview via low-latency streaming and audio preview via ebur128 level metering.
/// </summary>
public class LivePreviewManager : IDisposable
{
	private readonly FfmpegHelper _ffmpegHelper;
	private readonly CatalogLogger _log;

	// Video preview state
	private Process? _videoProcess;
	private CancellationTokenSource? _videoCts;
	private IRecordSource? _currentSource;
	private SourceEncodingConfig? _currentConfig;
	private bool _isVideoStarting;
	private readonly object _videoLock = new();

	// Audio preview state
	private Process? _audioProcess;
	private bool _isAudioStarting;
	private readonly object _audioLock = new();
	private AudioLevels? _lastAudioLevels;

	/// <summary>
	/// Gets whether video preview is currently streaming
	/// </summary>
	public bool IsVideoLive { get; private set; }

	/// <summary>
	/// Gets whether audio preview is currently streaming
	/// </summary>
	public bool IsAudioLive { get; private set; }

	/// <summary>
	/// Event fired when new audio levels are available (may fire frequently)
	/// </summary>
	public event Action<AudioLevels>? OnAudioLevels;

	public LivePreviewManager(FfmpegHelper ffmpegHelper, CatalogLogger log)
	{
		_ffmpegHelper = ffmpegHelper;
		_log = log;
	}

	#region Video Preview

	/// <summary>
	/// Starts a video preview for the given source. Stops any existing video preview first.
	/// Audio preview will be stopped if running (can't have both simultaneously).
	/// </summary>
	public void StartVideoPreview(IRecordSource source, SourceEncodingConfig? config = null)
	{
		// Stop audio preview first - can't have both (WASAPI conflict)
		lock (_audioLock)
		{
			if (IsAudioLive || _isAudioStarting)
			{
				StopAudioPreview();
			}
		}

		lock (_videoLock)
		{
			// Restarting always stops the old process first, which also cancels any WebSocket
			// stream still attached to it.
			if (IsVideoLive || _isVideoStarting || _videoProcess != null)
				StopVideoPreview();

			_isVideoStarting = true;

			try
			{
				_currentSource = source;
				// These defaults apply only when no config is passed.
				_currentConfig = config ?? new SourceEncodingConfig("libx264", 31, "medium", 750, 300);

				_videoCts = new CancellationTokenSource();

				// Build FFmpeg args: input → low-latency encode → pipe to stdout
				var inputArgs = source.GetInputArgs(_currentConfig.Codec);
				var outputArgs = source.GetPreviewOutputArgs(_currentConfig);
				var ffmpegArgs = $"{inputArgs} {outputArgs}";

				_log.Debug($"Starting video preview: {ffmpegArgs}");

				var filter = new FfmpegOutputFilter("Preview:Video");
				_videoProcess = _ffmpegHelper.StartFfmpegProcess(
					ffmpegArgs,
					null,
					line =>
					{
						var filtered = filter.Filter(line);
						if (filtered != null)
							_log.Debug(filtered);
					},
					code =>
					{
						_log.Debug($"Video preview process exited with code {code}");
					},
					closeStdOut: true);

				// Verify process started successfully
				if (_videoProcess.WaitForExit(2000))
				{
					var exitCode = _videoProcess.ExitCode;
					_videoProcess = null;
					_currentSource = null;
					_currentConfig = null;
					throw new InvalidOperationException($"Failed to start video preview, process exited immediately with code {exitCode}");
				}

				IsVideoLive = true;
				_log.Info("Video preview started");
			}
			catch (Exception ex)
			{
				_log.Error($"Failed to start video preview: {ex.Message}");
				// Fields are cleared before StopVideoPreview, and the exception is rethrown to the
				// caller after cleanup.
				_currentSource = null;
				_currentConfig = null;
				StopVideoPreview();
				throw;
			}
			finally
			{
				// Runs on both success and failure, so the starting flag never stays set.
				_isVideoStarting = false;
			}
		}
	}

	/// <summary>
	/// Streams video frames to a WebSocket client. Call from the WebSocket handler.
	/// Uses a dedicated task to monitor WebSocket state for blocking reads.
	/// </summary>
	public async Task StreamVideoToWebSocketAsync(WebSocket webSocket, CancellationToken ct)
	{
		Process? process;
		CancellationToken stopToken;

		lock (_videoLock)
		{
			// Process and stop token are copied under the lock because StopVideoPreview can null
			// the fields and dispose the token source at any moment.
			if (!IsVideoLive || _videoProcess == null)
				throw new InvalidOperationException("Video preview is not active");

			process = _videoProcess;
			stopToken = _videoCts?.Token ?? CancellationToken.None;
		}

		_log.Debug("Starting WebSocket stream");

		// Combined cancellation: external request + preview stop
		using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
			ct,
			stopToken);

		var buffer = new byte[65536]; // 64KB read buffer
		
		// Monitor WebSocket state in background (can't rely on ReadAsync detecting close during blocking reads)
		var monitorTask = Task.Run(async () =>
		{
			try
			{
				var receiveBuffer = new byte[128];
				while (!linkedCts.Token.IsCancellationRequested &&
					   webSocket.State == WebSocketState.Open)
				{
					var result = await webSocket.ReceiveAsync(
						new ArraySegment<byte>(receiveBuffer),
						linkedCts.Token);

					if (result.MessageType == WebSocketMessageType.Close)
					{
						_log.Debug("WebSocket close received from client");
						linkedCts.Cancel();
						break;
					}
				}
			}
			catch (WebSocketException)
			{
				linkedCts.Cancel();
			}
			catch (OperationCanceledException)
			{
				// Expected when cancelled
			}
		}, linkedCts.Token);

		try
		{
			var stream = process.StandardOutput.BaseStream;

			while (!linkedCts.Token.IsCancellationRequested &&
				   webSocket.State == WebSocketState.Open &&
				   !process.HasExited)
			{
				// Use cancellable read with timeout - critical because FFmpeg stdout read can block
				// indefinitely, preventing the finally block from running and leaving a blocked thread
				using var readCts = CancellationTokenSource.CreateLinkedTokenSource(linkedCts.Token);
				// Without this timeout a read that gets no data never returns. The loop then could
				// not notice a WebSocket close and would keep a thread blocked.
				readCts.CancelAfter(1000); // 1 second timeout for read operations
				
				int bytesRead;
				try
				{
					bytesRead = await stream.ReadAsync(buffer.AsMemory(), readCts.Token);
				}
				catch (OperationCanceledException) when (!linkedCts.Token.IsCancellationRequested)
				{
					// Read timed out - check if WebSocket still connected
					if (webSocket.State != WebSocketState.Open)
					{
						_log.Debug("WebSocket closed during read");
						break;
					}
					continue; // Retry read
				}

				if (bytesRead == 0)
				{
					_log.Debug("FFmpeg stdout closed");
					break; // FFmpeg closed stdout (process ending)
				}

				// Send as binary WebSocket message
				await webSocket.SendAsync(
					new ArraySegment<byte>(buffer, 0, bytesRead),
					WebSocketMessageType.Binary,
					endOfMessage: true,
					linkedCts.Token);
			}
		}
		catch (OperationCanceledException)
		{
			// Expected when client disconnects or preview stops
		}
		catch (WebSocketException ex)
		{
			_log.Debug($"WebSocket error: {ex.Message}");
		}
		catch (Exception ex)
		{
			_log.Error($"Error streaming to WebSocket: {ex.Message}");
		}
		finally
		{
			// Ends the monitor's pending receive, so it never runs on after linkedCts is disposed.
			linkedCts.Cancel();
			try { await monitorTask; } catch (OperationCanceledException) { }
		}

		_log.Debug("WebSocket stream ended");
	}

	/// <summary>
	/// Stops the current video preview and cleans up FFmpeg process.
	/// </summary>
	public void StopVideoPreview()
	{
		lock (_videoLock)
		{
			// Cancel any active WebSocket stream
			_videoCts?.Cancel();

			if (_videoProcess != null)
			{
				try
				{
					if (!_videoProcess.HasExited)
					{
						// Close stdout first to unblock any pending reads
						// This is critical - FFmpeg's stdin handling during encoding is broken,
						// but closing stdout will cause write operations to fail and the process to exit
						try
						{
							// Closing stdout makes FFmpeg's next write fail, so it exits even if
							// the "q" on stdin is ignored. It also ends a pending ReadAsync in
							// StreamVideoToWebSocketAsync.
							_videoProcess.StandardOutput.Close();
						}
						catch { /* Already closed */ }

						// Send quit command
						_videoProcess.StandardInput.WriteLine("q");
						
						if (!_videoProcess.WaitForExit(3000))
						{
							_videoProcess.Kill(entireProcessTree: true);
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error($"Error stopping video process: {ex.Message}");
				}
				finally
				{
					_videoProcess = null;
				}
			}

			// Disposing happens after Cancel, so a streaming task that linked to this token has
			// already seen the cancellation.
			_videoCts?.Dispose();
			_videoCts = null;
			_currentSource = null;
			_currentConfig = null;
			IsVideoLive = false;
		}
	}

	#endregion

	#region Audio Preview

	/// <summary>
	/// Starts an audio preview with level metering. Stops any existing video preview first.
	/// </summary>
	public void StartAudioPreview(IRecordSource source, float volume = 1.0f)
	{
		// Stop video preview first - can't have both (single WASAPI device)
		lock (_videoLock)
		{
			if (IsVideoLive || _isVideoStarting)
			{
				StopVideoPreview();
			}
		}

		lock (_audioLock)
		{
			// _audioProcess is checked as well, so a process left over from a failed or
			// half-finished start still gets stopped.
			if (IsAudioLive || _isAudioStarting || _audioProcess != null)
				StopAudioPreview();

			_isAudioStarting = true;

			try
			{
				// Build FFmpeg args: input with volume filter → ebur128 → null output
				var inputArgs = source.GetInputArgs(null); // No codec for raw capture
				
				// Build audio filter chain - apply volume if not 1.0
				// Note: ebur128 must receive digital samples, so apply volume BEFORE ebur128
				var volumeFilter = Math.Abs(volume - 1.0f) > 0.01f ? string.Create(CultureInfo.InvariantCulture, $"volume={volume:F2},") : "";
				// The output goes to the null muxer. Only the ebur128 log lines on the output
				// callback are used.
				var ffmpegArgs = $"{inputArgs} -filter:a \"{volumeFilter}ebur128=peak=true\" -f null -";

				_log.Debug($"Starting audio preview: {ffmpegArgs}");

				// Regex to parse ebur128 output: "M: -23.2 S: -25.1"
				// M = Momentary loudness (400ms window), S = Short-term loudness (3s window)
				// We use S as RMS approximation since ebur128 doesn't output true per-frame RMS
				var levelRegex = new Regex(@"M:\s*(-?\d+\.?\d*)\s*S:\s*(-?\d+\.?\d*)", RegexOptions.Compiled);

				Process? process = null;
				process = _audioProcess = _ffmpegHelper.StartFfmpegProcess(
					ffmpegArgs,
					null,
					line =>
					{
						// Parse ebur128 output for level readings
						// Output may be delimited by \r or \n
						var match = levelRegex.Match(line);
						if (match.Success)
						{
							if (double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var momentary) &&
								double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var shortTerm))
							{
								// Convert LUFS (-70 to 0 dB typically) to linear 0-1 scale
								// LUFS reference: -23 LUFS is broadcast standard
								// Map -70..0 LUFS to 0..1 range (capped)
								var peak = Math.Max(0, Math.Min(1, (momentary + 70) / 70));
								var rms = Math.Max(0, Math.Min(1, (shortTerm + 70) / 70));

								var levels = new AudioLevels { Peak = (float)peak, Rms = (float)rms };
								// Set from the process output thread without a lock, so
								// GetLastAudioLevels returns whatever value was written most
								// recently.
								_lastAudioLevels = levels;
								OnAudioLevels?.Invoke(levels);
							}
						}
					},
					_ =>
					{
						// Process exited normally (EOF or killed)
						_log.Debug("Audio preview process exited");
						// Exit callback runs on an FFmpeg helper thread, so this takes _audioLock
						// and can wait on Start or Stop. It stops the preview only when the process
						// that exited is still the current one, so a newer start is left running.
						lock (_audioLock)
						{
							if (_audioProcess == process)
								StopAudioPreview();
						}
					},
					closeStdOut: false);

				// Verify process started successfully
				if (_audioProcess.WaitForExit(2000))
				{
					StopAudioPreview();
					throw new InvalidOperationException("Failed to start audio preview, process exited immediately");
				}

				IsAudioLive = true;
				_log.Info("Audio preview started");
			}
			catch (Exception ex)
			{
				_log.Error($"Failed to start audio preview: {ex.Message}");
				StopAudioPreview();
				throw;
			}
			finally
			{
				_isAudioStarting = false;
			}
		}
	}

	/// <summary>
	/// Stops the current audio preview.
	/// </summary>
	public void StopAudioPreview()
	{
		lock (_audioLock)
		{
			if (_audioProcess != null)
			{
				try
				{
					if (!_audioProcess.HasExited)
					{
						// Unlike video, stdout is not closed here, because no stream reads from
						// it.
						_audioProcess.StandardInput.WriteLine("q");
						if (!_audioProcess.WaitForExit(3000))
						{
							_audioProcess.Kill(entireProcessTree: true);
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error($"Error stopping audio process: {ex.Message}");
				}
				finally
				{
					_audioProcess = null;
				}
			}

			IsAudioLive = false;
			// Clearing this means a stopped preview never reports stale levels.
			_lastAudioLevels = null;
		}
	}

	/// <summary>
	/// Gets the most recent audio levels, or null if no levels available.
	/// </summary>
	public AudioLevels? GetLastAudioLevels() => _lastAudioLevels;

	#endregion

	public void Dispose()
	{
		// Video is stopped before audio, and each takes only its own lock.
		StopVideoPreview();
		StopAudioPreview();
	}
}

/// <summary>
/// Both values are in the 0..1 range, mapped from LUFS in StartAudioPreview.
/// </summary>
public struct AudioLevels
{
	public float Peak { get; set; }
	public float Rms { get; set; }
}
