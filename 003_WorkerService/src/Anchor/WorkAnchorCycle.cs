using Catalog.CanonicalJson;
using Catalog.RegistryClaimClient;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;

namespace WorkerService.Anchor;

/// <summary>
/// The tick body.
///
/// <para>Selects the leaves recorded since the chain's cursor, folds them into a Merkle
/// root, builds the anchor claim, records a pending submission under an idempotency token
/// and submits it to CPR. An accepted claim advances the chain through
/// <c>CommitAcceptedAnchorAsync</c>.</para>
/// </summary>
public static class WorkAnchorCycle
{
	/// <summary>
	/// One anchor covers at most this many leaves; a long backlog is walked in successive
	/// anchors.
	/// </summary>
	public const int MaxLeavesPerAnchor = 2_000;

	/// <param name="chain">The stream's cursor row.</param>
	/// <param name="repo">Work's claim-digest store.</param>
	/// <param name="signer">The claim signer.</param>
	/// <param name="registry">The CPR connector.</param>
	/// <param name="jcs">The canonical JSON serializer.</param>
	/// <param name="options">Endpoints, cadence, registry operator.</param>
	/// <param name="nowUtc">The tick time — becomes the interval end.</param>
	/// <param name="logger"></param>
	/// <param name="ct"></param>
	public static async Task<WorkAnchorOutcome> RunOnceAsync(
		W012AnchorChain chain,
		IWorkAnchorRepository repo,
		IWorkClaimSigner signer,
		WorkRegistryClient registry,
		ICanonicalJsonSerializer jcs,
		WorkAnchorOptions options,
		DateTime nowUtc,
		ILogger logger,
		CancellationToken ct = default)
	{
		// The ordinal this attempt claims; it stays fixed until a commit advances
		// LastSequenceNumber.
		var seq = chain.LastSequenceNumber + 1;

		// A chain that was refused at this ordinal stays refused until the cause is fixed —
		// re-selecting the same batch next tick only re-triggers the failure.
		var parked = await repo.GetParkedSubmissionAsync(chain.ChainKey, seq, ct).ConfigureAwait(false);

		if (parked != null)
		{
			logger.LogDebug(
				"Work anchor chain {Chain} is parked at seq {Seq} ({Code}); skipping. Resume it once the cause is fixed.",
				chain.ChainKey, seq, parked.ErrorCode);
			return WorkAnchorOutcome.Parked;
		}

		var batch = await repo.SelectSinceAsync(
				chain.StreamAssetId, chain.DeviceId, chain.LastCursor, MaxLeavesPerAnchor, ct)
			.ConfigureAwait(false);

		// An empty batch submits nothing and leaves the chain untouched.
		if (batch.OperationCount == 0)
		{
			return WorkAnchorOutcome.NothingToAnchor;
		}

		var builder = new MerkleDigestTreeBuilder();

		foreach (var leaf in batch.LeafHashes)
		{
			builder.AddLeaf(leaf);
		}

		var root = builder.Build();

		var intervalEnd = nowUtc;
		// A fresh attempt covers the cadence that ends at the tick, e.g. a 12:05 tick with a
		// five-minute cadence spans 12:00 to 12:05.
		var intervalStart = nowUtc - options.Cadence;

		// Resume a pending row under ITS token when the attempt is identical, so a
		// resubmission replays at CPR rather than double-writing.
		var pending = await repo.GetPendingSubmissionAsync(chain.ChainKey, seq, ct).ConfigureAwait(false);

		// Every field of the batch must match; if new leaves shift the cursor end or root, a fresh
		// token is minted and the claim differs.
		var resuming = pending != null
			&& ClientIdempotencyToken.IsValid(pending.ClientIdempotencyKey)
			&& pending.MerkleRoot == root
			&& pending.OperationCount == batch.OperationCount
			&& pending.CursorStart == chain.LastCursor
			&& pending.CursorEnd == batch.NewCursor;

		var token = resuming ? pending!.ClientIdempotencyKey! : ClientIdempotencyToken.New();

		// A resumed attempt keeps the stored row's interval, not the clock's.
		if (resuming)
		{
			intervalStart = pending!.IntervalStart;
			intervalEnd = pending.IntervalEnd;
			logger.LogInformation(
				"Resuming pending work anchor {Chain} seq {Seq} under its persisted idempotency token; an identical resubmission replays rather than double-writing.",
				chain.ChainKey, seq);
		}

		var claim = RegistryAnchorClaimBuilder.BuildClaim(new RegistryAnchorInputs(
			Subject: chain.StreamAssetId,
			CprOperatorId: chain.CprOperatorId,
			ClientIdempotencyKey: token,
			RegistryType: chain.RegistryType,
			RegistryOperator: options.RegistryOperator,
			SequenceNumber: seq,
			PreviousClaimId: chain.LastClaimId,
			IntervalStart: intervalStart,
			IntervalEnd: intervalEnd,
			OperationCount: batch.OperationCount,
			MerkleRoot: root,
			ClientAssertedTime: intervalEnd,
			MerkleAlgorithm: "SHA-512",
			GrantedBy: chain.GrantedBy));

		// The pending row is written before the network call, so a crash after submitting still
		// leaves the token available for resuming.
		var submissionId = await repo.UpsertPendingSubmissionAsync(new W012AnchorSubmission
		{
			ChainKey = chain.ChainKey,
			SequenceNumber = seq,
			ClientIdempotencyKey = token,
			StreamAssetId = chain.StreamAssetId,
			MerkleRoot = root,
			MerkleAlgorithm = "SHA-512",
			OperationCount = batch.OperationCount,
			CursorStart = chain.LastCursor,
			CursorEnd = batch.NewCursor,
			IntervalStart = intervalStart,
			IntervalEnd = intervalEnd,
			Status = "pending"
		}, ct).ConfigureAwait(false);

		SubmitClaimResult result;

		try
		{
			// Exceptions other than these two propagate to the caller with the submission left
			// pending.
			result = await registry.SubmitAnchorAsync(claim, signer, jcs, null, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is WorkCprException or WorkHubException)
		{
			// Signing or submission unavailable — retryable, never advances.
			logger.LogWarning("Work anchor {Chain} seq {Seq} could not be signed/submitted: {Message}. Will retry next tick.",
				chain.ChainKey, seq, ex.Message);
			return WorkAnchorOutcome.Transient;
		}

		switch (result)
		{
			case SubmitAccepted accepted:
				await CommitAsync(accepted.ClaimId, "accepted", Describe("accepted", accepted.ClaimId, seq, null, accepted.Ack)).ConfigureAwait(false);

				logger.LogInformation("Anchored {Chain} seq {Seq}: {Count} leaves, root {Root:l}, claim {Claim}.",
					chain.ChainKey, seq, batch.OperationCount, root, accepted.ClaimId);
				return WorkAnchorOutcome.Anchored;

			case SubmitReplayAccepted replay:
				await CommitAsync(replay.ClaimId, "replay", Describe("accepted_replay", replay.ClaimId, seq, null, replay.Ack)).ConfigureAwait(false);

				logger.LogInformation("Anchored {Chain} seq {Seq} (idempotent replay), claim {Claim}.",
					chain.ChainKey, seq, replay.ClaimId);
				return WorkAnchorOutcome.Anchored;

			// These codes can mean our own earlier submit landed but its response was lost, so
			// they are reconciled before being treated as a failure.
			case SubmitRejected rejected when rejected.ErrorCode
				is "ORDINAL_CONFLICT" or "TOKEN_REUSED" or "CHAIN_BROKEN"
				or "DUPLICATE_CLAIM_ID":
				// The submit may have landed with its response lost: read back by the
				// recorded token and advance by identity, never minting a second statement.
				var landed = await ResolveLandedAnchorAsync(registry, token, chain.StreamAssetId, root, seq, ct).ConfigureAwait(false);

				if (landed != null)
				{
					await CommitAsync(landed, "accepted", Describe("reconciled", landed, seq, rejected.ErrorCode, null)).ConfigureAwait(false);

					logger.LogWarning("Reconciled {Chain} seq {Seq}: claim {Claim} was already landed at CPR; advanced.",
						chain.ChainKey, seq, landed);
					return WorkAnchorOutcome.Reconciled;
				}

				// Nothing at CPR carries our root at the expected ordinal; a claim with a
				// different root is never adopted.
				logger.LogError("Work anchor divergence on {Chain} seq {Seq}: CPR returned {Code} but no claim at that ordinal carries our root {Root:l}. Manual attention required.",
					chain.ChainKey, seq, rejected.ErrorCode, root);
				// A rejected settlement is expected to surface as the parked submission that stops
				// later ticks at this sequence.
				await repo.SettleSubmissionRejectedAsync(submissionId, rejected.ErrorCode!,
					Describe(rejected.ErrorCode!, null, seq, rejected.Message, null), ct).ConfigureAwait(false);
				return WorkAnchorOutcome.Diverged;

			case SubmitRejected rejected:
				logger.LogError("Work anchor rejected on {Chain} seq {Seq}: {Code} — {Message}. Manual attention required.",
					chain.ChainKey, seq, rejected.ErrorCode, rejected.Message);
				await repo.SettleSubmissionRejectedAsync(submissionId, rejected.ErrorCode!,
					Describe(rejected.ErrorCode!, null, seq, rejected.Message, null), ct).ConfigureAwait(false);
				return WorkAnchorOutcome.Rejected;

			case SubmitTransientFailure failure:
				logger.LogWarning("Work anchor transient failure on {Chain} seq {Seq}: {Reason}. Will retry next tick.",
					chain.ChainKey, seq, failure.Reason);
				// The pending row remains, so the next tick resumes under the same token if the
				// batch is unchanged.
				return WorkAnchorOutcome.Transient;

			default:
				// Any other result keeps the row retryable.
				return WorkAnchorOutcome.Transient;
		}

		// Records the accepted claim and advances the chain.
		Task CommitAsync(string assignedClaimId, string status, string journal)
		{
			// The ordinal comes from CPR's claim id; when it cannot be parsed, the local sequence
			// is used instead.
			var ordinal = ClaimIds.OrdinalOf(assignedClaimId);

			if (ordinal == null)
			{
				logger.LogError("CPR returned an unparseable claim id {Claim} for {Chain} seq {Seq}.", assignedClaimId, chain.ChainKey, seq);
			}

			// The batch's new cursor is committed together with the claim, so leaves advance only
			// once a claim is recorded.
			return repo.CommitAcceptedAnchorAsync(submissionId, chain.ChainKey, assignedClaimId,
				ordinal ?? seq, seq, batch.NewCursor, status, journal, ct);
		}
	}

	/// <summary>
	/// Settlement record: the status, the claim id, the expected sequence, an optional detail
	/// and CPR's accepted ack when there is one.
	/// </summary>
	internal static string Describe(string status, string? claimId, long expectedSequence, string? detail, ClaimAck? ack)
	{
		return System.Text.Json.JsonSerializer.Serialize(new
		{
			status,
			claimId,
			expectedSequence,
			detail,
			cprAck = ack == null ? null : new
			{
				claimId = ack.ClaimId,
				claimDigest = ack.ClaimDigest,
				algorithm = ack.Algorithm,
				parameterSet = ack.ParameterSet,
				publicKey = ack.PublicKey,
				signature = ack.Signature
			}
		});
	}

	/// <summary>
	/// Reconciliation read-back: the claim the recorded token is carried by, else the
	/// asset's latest claim — but only one that carries OUR root at the expected sequence.
	/// A claim with a different root is never adopted.
	/// </summary>
	internal static async Task<string?> ResolveLandedAnchorAsync(
		WorkRegistryClient registry, string token, string streamAssetId, string expectedRoot, long expectedSequence, CancellationToken ct)
	{
		var byToken = await registry.GetAnchoredClaimByTokenAsync(token, ct).ConfigureAwait(false);

		// A token lookup alone is not trusted; the root and sequence must also match.
		if (Matches(byToken))
		{
			return byToken!.ClaimId;
		}

		var asset = await registry.GetAssetAsync(streamAssetId, ct).ConfigureAwait(false);
		var latest = asset?.LatestClaimId;

		if (latest == null)
		{
			return null;
		}

		var byHead = await registry.GetAnchoredClaimAsync(latest, ct).ConfigureAwait(false);
		// Falls back to the asset's head claim, for when the token lookup finds nothing; the id
		// from CPR is preferred and the head id is used only if it is null.
		return Matches(byHead) ? byHead!.ClaimId ?? latest : null;

		bool Matches(WorkAnchoredClaim? candidate) =>
			candidate != null && candidate.MerkleRoot == expectedRoot && candidate.SequenceNumber == expectedSequence;
	}
}
