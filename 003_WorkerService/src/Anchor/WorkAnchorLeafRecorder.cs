using System.Security.Cryptography;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using RecorderLib.Events;

using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;
using WorkerService.Stack;

namespace WorkerService.Anchor;

/// <summary>
/// Feeds the session stream's anchor cadence: hashes each recorder output file and records
/// it as a <see cref="W012AnchorLeaf"/>, keyed by file variant. Failures are logged and
/// dropped: anchoring is strictly additive and must never fail the recording pipeline.
/// </summary>
public sealed class WorkAnchorLeafRecorder : IHostedService
{
	private readonly RecorderEventBus _eventBus;
	private readonly IServiceScopeFactory _scopeFactory;
	private readonly IWorkIdentityProvider _identity;
	private readonly IWorkStreamLifecycle _lifecycle;
	private readonly WorkGrantResolver _grants;
	private readonly ConfiguredWorkIdentityProvider _configured;
	private readonly Catalog.Dashboard.CatalogLogger _log;

	/// <summary>
	/// One digest-then-insert at a time. Chunk events arrive on independent background
	/// tasks, so recording is serialized here.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Created in StartAsync and cancelled in StopAsync; handlers still in flight observe this
	/// token.
	/// </summary>
	private CancellationTokenSource? _stopping;

	public WorkAnchorLeafRecorder(RecorderEventBus eventBus, IServiceScopeFactory scopeFactory,
		IWorkIdentityProvider identity, IWorkStreamLifecycle lifecycle, WorkGrantResolver grants,
		ConfiguredWorkIdentityProvider configured, Catalog.Dashboard.CatalogLogger log)
	{
		_eventBus = eventBus;
		_scopeFactory = scopeFactory;
		_identity = identity;
		_lifecycle = lifecycle;
		_grants = grants;
		_configured = configured;
		_log = log;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_stopping = new CancellationTokenSource();
		_eventBus.OnEvent += HandleEvent;
		_log.Info("anchor: leaf recorder started (subscribed to the recorder event bus)");
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_eventBus.OnEvent -= HandleEvent;
		_stopping?.Cancel();
		_log.Debug("anchor: leaf recorder stopped");
		return Task.CompletedTask;
	}

	// Fire-and-forget handler: the handler must return immediately so it does not slow
	// the publisher.
	private void HandleEvent(RecorderEvent e) => _ = HandleEventAsync(e);

	private async Task HandleEventAsync(RecorderEvent e)
	{
		// Before StartAsync has run there is no source, so recording runs without cancellation.
		var ct = _stopping?.Token ?? CancellationToken.None;
		try
		{
			switch (e)
			{
				case RecorderEvent.ChunkProcessed p:
					await RecordAsync(p.SessionId, p.ChunkId, p.Files, p.Timestamp, ct).ConfigureAwait(false);
					break;
				case RecorderEvent.ChunkMerged m:
					// Video merge.
					await RecordAsync(m.SessionId, m.ChunkId,
						new ChunkFiles(Original: null, Processed: null, Onefps: null, Thumbnail: null,
							Speedup: null, Waveform: null, AudioSpeedup: null,
							Merged: m.MergedPath, MergedSpeedup: m.MergedSpeedupPath,
							WithAudio: null, WithAudioSpeedup: null),
						m.Timestamp, ct).ConfigureAwait(false);
					break;
				case RecorderEvent.ChunkAudioMerged a:
					// Audio merge.
					await RecordAsync(a.SessionId, a.ChunkId,
						new ChunkFiles(Original: null, Processed: null, Onefps: null, Thumbnail: null,
							Speedup: null, Waveform: null, AudioSpeedup: null,
							Merged: null, MergedSpeedup: null,
							WithAudio: a.WithAudioPath, WithAudioSpeedup: a.WithAudioSpeedupPath),
						a.Timestamp, ct).ConfigureAwait(false);
					break;
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Shutdown — the leaf is dropped.
		}
		catch (Exception ex)
		{
			// Attaches the domain error code or reason to the log line when the exception carries
			// one.
			var code = ex is WorkHubException wh ? wh.Code
				: ex is WorkCprException wc ? wc.Reason
				: ex is WorkStreamException ws ? ws.Reason
				: null;
			_log.Error($"anchor: leaf recording failed for {e.EventType} " +
				$"session={e.SessionId}: {ex.GetType().Name}" + (code is null ? "" : $" [{code}]") + $": {ex.Message}");
		}
	}

	private async Task RecordAsync(int sessionId, int chunkId, ChunkFiles files, DateTime recordedAt, CancellationToken ct)
	{
		// Variants with a null or empty path are dropped, so merge events that set only two paths
		// yield at most two candidates.
		var candidates = Variants(files).Where(v => !string.IsNullOrEmpty(v.Path)).ToList();

		if (candidates.Count == 0)
		{
			return;
		}

		var acting = await _identity.GetActingIdentityAsync(ct).ConfigureAwait(false);

		if (acting is null)
		{
			_log.Debug($"anchor: no acting identity; chunk {chunkId} not digested.");
			return;
		}

		// The stream is resolved before the gate is taken, so this call is not serialized with
		// other recordings.
		var stream = await _lifecycle.EnsureStreamAsync(acting.WorkspaceId, ct: ct).ConfigureAwait(false);
		// The device id is derived from the fingerprint, so each machine keeps its own chain and
		// leaf set per stream.
		var deviceId = DeviceIdOf(acting);

		await _gate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// The stream's anchor chain is opened before its first leaf is recorded.
			await EnsureChainAsync(acting, stream.AssetId, deviceId, ct).ConfigureAwait(false);

			using var scope = _scopeFactory.CreateScope();
			var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

			// Skips variants already recorded for this chunk, so files are not re-hashed on
			// every later event; the unique index arbitrates any remaining duplicate.
			var attested = await db.W012AnchorLeaves.AsNoTracking()
				.Where(l => l.StreamAssetId == stream.AssetId
					&& l.RecorderSessionId == sessionId
					&& l.RecorderChunkId == chunkId)
				.Select(l => l.Variant)
				.ToListAsync(ct).ConfigureAwait(false);
			// Ordinal comparison matches the exact lowercase variant names.
			var seen = new HashSet<string>(attested, StringComparer.Ordinal);

			var added = 0;
			foreach (var (variant, path) in candidates)
			{
				// seen.Add also drops duplicate variants within this event; a file that has
				// disappeared is skipped without error.
				if (!seen.Add(variant) || !File.Exists(path))
				{
					continue;
				}

				// Each file is hashed inside the gate, so a large file delays every other
				// recording until it finishes.
				var (hex, bytes) = await DigestAsync(path, ct).ConfigureAwait(false);
				db.W012AnchorLeaves.Add(new W012AnchorLeaf
				{
					WorkspaceId = acting.WorkspaceId,
					StreamAssetId = stream.AssetId,
					RecorderSessionId = sessionId,
					RecorderChunkId = chunkId,
					Variant = variant,
					Sha512Hex = hex,
					FileBytes = bytes,
					FilePath = path,
					RecordedAt = DateTime.SpecifyKind(recordedAt, DateTimeKind.Utc),
					DigestedAt = DateTime.UtcNow,
					DeviceId = deviceId
				});
				added++;
			}

			// Nothing new means no database write.
			if (added == 0)
			{
				return;
			}

			try
			{
				await db.SaveChangesAsync(ct).ConfigureAwait(false);
			}
			catch (DbUpdateException ex)
			{
				// Another writer already inserted some or all of these rows; the batch is
				// rejected whole and the existing rows stand.
				_log.Debug($"anchor: leaf insert for chunk {chunkId} was arbitrated away ({ex.GetType().Name}).");
				return;
			}

			_log.Debug($"anchor: {added} leaf digest(s) recorded for session={sessionId} chunk={chunkId}");
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Opens the stream's anchor chain once. The grant is the configured anchor grant claim
	/// when one is set, otherwise it is resolved from the machine fingerprint.
	/// </summary>
	private async Task EnsureChainAsync(WorkActingIdentity acting, string streamAssetId, string deviceId, CancellationToken ct)
	{
		// The key is "<streamAssetId>:<deviceId>", matching the chain that later selects these
		// leaves.
		var key = ChainKeyOf(streamAssetId, deviceId);

		using var scope = _scopeFactory.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

		// The existence check and the insert are not atomic; a concurrent insert is absorbed by
		// the DbUpdateException handler below.
		if (await db.W012AnchorChains.AnyAsync(c => c.ChainKey == key, ct).ConfigureAwait(false))
		{
			return;
		}

		// The configured claim wins; otherwise the grant is resolved.
		var grantedBy = _configured?.AnchorGrantClaimId;
		// A null result from the resolver is stored as a null grant and logged as "(owner path)".
		if (grantedBy is null)
		{
			grantedBy = await _grants.ResolveAnchorGrantAsync(acting.MachineFingerprint, DateTime.UtcNow, ct)
				.ConfigureAwait(false);
		}

		var now = DateTime.UtcNow;
		db.W012AnchorChains.Add(new W012AnchorChain
		{
			ChainKey = key,
			WorkspaceId = acting.WorkspaceId,
			StreamAssetId = streamAssetId,
			DeviceId = deviceId,
			CprOperatorId = acting.CprOperatorId,
			RegistryType = WorkAnchorOptions.SessionRegistryType,
			GrantedBy = grantedBy,
			LastSequenceNumber = 0,
			LastCursor = 0,
			CreatedAt = now,
			UpdatedAt = now
		});

		try
		{
			await db.SaveChangesAsync(ct).ConfigureAwait(false);
			_log.Info($"anchor: opened thread {key} (registry_type={WorkAnchorOptions.SessionRegistryType}, granted_by={grantedBy ?? "(owner path)"})");
		}
		catch (DbUpdateException)
		{
			// Another writer opened it first; the chain exists.
		}
	}

	/// <summary>
	/// The first 16 characters of the machine fingerprint, or the whole fingerprint when it
	/// is shorter.
	/// </summary>
	internal static string DeviceIdOf(WorkActingIdentity acting) =>
		acting.MachineFingerprint.Length >= 16
			? acting.MachineFingerprint[..16]
			: acting.MachineFingerprint;

	/// <summary><c>subject_id</c> + <c>device_id</c>, colon-joined.</summary>
	internal static string ChainKeyOf(string streamAssetId, string deviceId) =>
		$"{streamAssetId}:{deviceId}";

	/// <summary>
	/// Streams the file through SHA-512 and returns the lowercase hex digest and the file size.
	/// </summary>
	private static async Task<(string Hex, long Bytes)> DigestAsync(string path, CancellationToken ct)
	{
		// 128 KiB read buffer.
		const int bufferBytes = 128 * 1024;

		await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferBytes, useAsync: true);
		var hash = await SHA512.HashDataAsync(fs, ct).ConfigureAwait(false);
		// fs.Length is read after hashing, so it is the size of the stream that was hashed.
		return (Convert.ToHexStringLower(hash), fs.Length);
	}

	/// <summary>
	/// The deliverable variants of a chunk, by the names they are recorded under.
	/// </summary>
	internal static IEnumerable<(string Variant, string? Path)> Variants(ChunkFiles f)
	{
		yield return ("original", f.Original);
		yield return ("processed", f.Processed);
		yield return ("onefps", f.Onefps);
		yield return ("thumbnail", f.Thumbnail);
		yield return ("speedup", f.Speedup);
		yield return ("waveform", f.Waveform);
		yield return ("audiospeedup", f.AudioSpeedup);
		yield return ("merged", f.Merged);
		yield return ("mergedspeedup", f.MergedSpeedup);
		yield return ("withaudio", f.WithAudio);
		yield return ("withaudiospeedup", f.WithAudioSpeedup);
	}
}
