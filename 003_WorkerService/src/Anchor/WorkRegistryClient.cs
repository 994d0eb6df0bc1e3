using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.CanonicalJson;
using Catalog.RegistryClaimClient;

namespace WorkerService.Anchor;

/// <summary>
/// Registry client for work claims. Wire contract: CPR <c>/v1/submit</c>, <c>/v1/assets/{id}</c>,
/// <c>/v1/claims/{id}</c>, <c>GET /v1/claims/by-token/{token}</c>, and
/// <c>GET /v1/grants/active?grantee_fp=</c>.
/// <para>
/// Every method takes a <see cref="CancellationToken"/>. HTTP goes through the injected
/// <see cref="HttpClient"/>.
/// </para>
/// </summary>
public sealed class WorkRegistryClient
{
	private readonly HttpClient _http;
	private readonly WorkAnchorOptions _options;
	private readonly HttpClaimSubmitter _submitter;

	public WorkRegistryClient(HttpClient http, WorkAnchorOptions options)
	{
		_http = http;
		_options = options;
		_submitter = new HttpClaimSubmitter();
	}

	/// <summary>Whether the API base URL is configured.</summary>
	public bool IsConfigured => !string.IsNullOrEmpty(_options.CprApiBaseUrl);

	/// <summary>
	/// Submit a signed work claim to CPR. <paramref name="signer"/> produces the
	/// proof over the canonical bytes of <paramref name="claim"/>. Returns the
	/// submit result.
	/// </summary>
	public async Task<SubmitClaimResult> SubmitAnchorAsync(
		JsonObject claim,
		IWorkClaimSigner signer,
		ICanonicalJsonSerializer jcs,
		long? expectedSequence,
		CancellationToken ct = default)
	{
		// Canonicalize → sign.
		byte[] canonicalBytes = jcs.Canonicalize(claim.ToJsonString());
		// The signature covers the canonical bytes, so the claim must not be changed after this
		// point or the proof no longer matches what is sent.
		WorkClaimSignature sig = await signer.SignAsync(canonicalBytes, ct).ConfigureAwait(false);

		// Build envelope.
		var envelope = new JsonObject { ["claim"] = claim, ["proof"] = RegistryClaimEnvelope.BuildProof(sig.PublicKey, sig.Signature) };
		// Sent only when the caller supplies a value; with null the registry gets no sequence
		// check.
		if (expectedSequence.HasValue) envelope["expected_sequence"] = expectedSequence.Value;
		// A payment block is added only for a non-empty token, so an unset or empty option sends
		// no payment field at all.
		if (!string.IsNullOrEmpty(_options.AuthToken))
		{
			envelope["payment"] = new JsonObject { ["auth_token"] = _options.AuthToken };
		}

		// The envelope is serialized with ToJsonString rather than canonicalized; only the inner
		// claim bytes were signed.
		byte[] envelopeBytes = Encoding.UTF8.GetBytes(envelope.ToJsonString());
		return await _submitter
			.SubmitAsync(_http, _options.CprApiBaseUrl, envelopeBytes, ct)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Anchor-state read for an asset (<c>GET /v1/assets/{id}</c>). Null when the asset
	/// is not found (a 404).
	/// </summary>
	public async Task<WorkAssetState?> GetAssetAsync(string assetId, CancellationToken ct = default)
	{
		string? json = await GetOrNullAsync($"/v1/assets/{assetId}", ct).ConfigureAwait(false);
		if (json is null) return null;

		using JsonDocument doc = JsonDocument.Parse(json);
		JsonElement root = doc.RootElement;
		string? latestClaimId = Str(root, "latestClaimId");
		string? kind = Str(root, "kind");
		// Only the length of claimIds is kept; a missing or non-array value counts as zero.
		int claimCount = root.TryGetProperty("claimIds", out JsonElement claims) && claims.ValueKind == JsonValueKind.Array
			? claims.GetArrayLength() : 0;
		return new WorkAssetState(latestClaimId, kind, claimCount);
	}

	/// <summary>
	/// Anchored-claim read for one claim id (<c>GET /v1/claims/{id}</c>). Carries
	/// the envelope's own <c>merkle_root</c>/<c>sequence_number</c> from the
	/// embedded canonical claim. Null when the claim id is unknown (404).
	/// </summary>
	public Task<WorkAnchoredClaim?> GetAnchoredClaimAsync(string claimId, CancellationToken ct = default)
		=> GetAnchoredClaimAtAsync($"/v1/claims/{claimId}", ct);

	/// <summary>
	/// Direct anchored-claim lookup via the
	/// <c>/v1/claims/by-token/{token}</c> endpoint. Null on 404.
	/// </summary>
	public Task<WorkAnchoredClaim?> GetAnchoredClaimByTokenAsync(string token, CancellationToken ct = default)
		=> GetAnchoredClaimAtAsync($"/v1/claims/by-token/{token}", ct);

	/// <summary>
	/// Anchored active grants whose bearer fingerprint is
	/// <paramref name="granteeFingerprint"/> — one
	/// <c>GET /v1/grants/active?grantee_fp=&lt;fingerprint&gt;&amp;limit=100</c> call.
	/// Each entry carries the grant's grantClaimId, kind, the issuer's genesisId, and
	/// its operations with roles + registryTypes narrowing. Returns an empty list on
	/// 404 or when the response holds no grants array.
	/// </summary>
	public async Task<IReadOnlyList<WorkActiveGrant>> ListActiveGrantsAsync(
		string granteeFingerprint, CancellationToken ct = default)
	{
		string? json = await GetOrNullAsync(
			$"/v1/grants/active?grantee_fp={Uri.EscapeDataString(granteeFingerprint)}&limit=100",
			ct).ConfigureAwait(false);
		// A 404 and a body without a grants array both give the same empty result.
		if (json is null) return Array.Empty<WorkActiveGrant>();

		using JsonDocument doc = JsonDocument.Parse(json);
		if (!doc.RootElement.TryGetProperty("grants", out JsonElement grants) || grants.ValueKind != JsonValueKind.Array)
			return Array.Empty<WorkActiveGrant>();

		var result = new List<WorkActiveGrant>(grants.GetArrayLength());
		foreach (JsonElement g in grants.EnumerateArray())
		{
			// Non-object entries and grants without a grantClaimId are skipped rather than failing
			// the whole list.
			if (g.ValueKind != JsonValueKind.Object) continue;
			string? grantClaimId = Str(g, "grantClaimId");
			if (string.IsNullOrEmpty(grantClaimId)) continue;
			var operations = new List<WorkGrantOperation>();
			if (g.TryGetProperty("operations", out JsonElement ops) && ops.ValueKind == JsonValueKind.Array)
			{
				foreach (JsonElement o in ops.EnumerateArray())
				{
					if (o.ValueKind != JsonValueKind.Object) continue;
					string? op = Str(o, "op");
					// Operations without an op name are dropped; roles and registryTypes stay null
					// when absent, which differs from an empty list.
					if (string.IsNullOrEmpty(op)) continue;
					operations.Add(new WorkGrantOperation(op, StringsOrNull(o, "roles"), StringsOrNull(o, "registryTypes")));
				}
			}
			result.Add(new WorkActiveGrant(grantClaimId, Str(g, "kind"), Str(g, "issuerStreamGenesisId"), operations));
		}
		return result;
	}

	// ----------------------------- internals -----------------------------

	private async Task<string?> GetOrNullAsync(string path, CancellationToken ct)
	{
		if (!IsConfigured)
			throw new WorkCprException("cpr-api-unconfigured", "Work:Cpr:ApiBaseUrl is not set.");

		// Plain concatenation: a base URL ending in a slash yields a double slash before the path.
		string url = _options.CprApiBaseUrl + path;
		HttpResponseMessage resp;
		try
		{
			resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested)
		{
			throw new WorkCprException("cpr-api-unreachable", $"GET {path} failed: {ex.Message}");
		}

		using (resp)
		{
			// A 404 maps to null before the body is read, so callers see absence rather than an
			// error.
			if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
			string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			if (!resp.IsSuccessStatusCode)
				throw new WorkCprException($"cpr-api-http-{(int)resp.StatusCode}", $"GET {path}: {body}");
			return body;
		}
	}

	/// <summary>
	/// Shared anchored-claim-shaped response parse for both
	/// <c>/v1/claims/{id}</c> and <c>/v1/claims/by-token/{token}</c>.
	/// </summary>
	private async Task<WorkAnchoredClaim?> GetAnchoredClaimAtAsync(string path, CancellationToken ct)
	{
		string? json = await GetOrNullAsync(path, ct).ConfigureAwait(false);
		if (json is null) return null;

		using JsonDocument doc = JsonDocument.Parse(json);
		JsonElement root = doc.RootElement;
		string? claimId = Str(root, "claimId");

		// Extensions (merkle_root, sequence_number) live INSIDE the embedded canonical claim
		// JSON, not alongside the claim JSON at the top level.
		string? merkleRoot = null;
		long? sequenceNumber = null;
		string? canonicalJson = Str(root, "canonicalClaimJson");
		// A missing or empty canonicalClaimJson leaves both merkle root and sequence null while
		// the claim id is still returned.
		if (canonicalJson is not null && canonicalJson.Length > 0)
		{
			using JsonDocument claim = JsonDocument.Parse(canonicalJson);
			if (claim.RootElement.TryGetProperty("extensions", out JsonElement ext) && ext.ValueKind == JsonValueKind.Object)
			{
				merkleRoot = Str(ext, "merkle_root");
				// A sequence that is not an integer number or does not fit in a long is left null
				// instead of throwing.
				if (ext.TryGetProperty("sequence_number", out JsonElement seq)
					&& seq.ValueKind == JsonValueKind.Number
					&& seq.TryGetInt64(out long s))
				{
					sequenceNumber = s;
				}
			}
		}

		return new WorkAnchoredClaim(claimId, merkleRoot, sequenceNumber);
	}

	/// <summary>
	/// Returns null for a missing property and for any non-string value, including JSON null.
	/// </summary>
	private static string? Str(JsonElement obj, string name) =>
		obj.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>A JSON string array's non-empty string members, or null when the
	/// property is absent or not an array.</summary>
	private static IReadOnlyList<string>? StringsOrNull(JsonElement obj, string name)
	{
		if (!obj.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.Array) return null;
		var list = new List<string>(v.GetArrayLength());
		foreach (JsonElement e in v.EnumerateArray())
		{
			if (e.ValueKind == JsonValueKind.String)
			{
				string? s = e.GetString();
				// Null and empty strings are filtered out, so the list may be shorter than the
				// array.
				if (!string.IsNullOrEmpty(s)) list.Add(s);
			}
		}
		return list;
	}
}
