using System.Security.Cryptography;

using Catalog.CanonicalJson;
using Catalog.RegistryClaimClient;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

using RecorderLib.Events;

using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;
using WorkerService.Stack;

namespace WorkerService.Anchor;

/// <summary>
/// Tunables for Work's anchor cycle: the CPR endpoints, the cadence, the registry operator
/// and the optional bearer token.
/// </summary>
public sealed class WorkAnchorOptions
{
	/// <summary>
	/// Default port of the embedded CPR cluster's client service.
	/// </summary>
	public const int CprClientServicePort = 61_035;

	/// <summary>CPR's Development HTTP API port.</summary>
	public const int CprDevApiPort = 5_580;

	/// <summary>
	/// <c>Work:Cpr:BaseUrl</c>. Optional override; when unset, derived from devMode.
	/// </summary>
	public const string CprBaseUrlKey = "Work:Cpr:BaseUrl";

	/// <summary>
	/// <c>Work:Cpr:ApiBaseUrl</c>. Optional override; when unset, derived from devMode and
	/// empty outside dev mode.
	/// </summary>
	public const string CprApiBaseUrlKey = "Work:Cpr:ApiBaseUrl";

	/// <summary><c>Work:Anchor:Cadence</c>, e.g. <c>00:05:00</c>; defaults to five minutes.</summary>
	public const string CadenceKey = "Work:Anchor:Cadence";

	/// <summary>
	/// <c>Work:Anchor:RegistryOperator</c> — the registry operator named in each anchor claim;
	/// defaults to <c>catalog-work</c>.
	/// </summary>
	public const string RegistryOperatorKey = "Work:Anchor:RegistryOperator";

	/// <summary>
	/// <c>Work:Anchor:AuthToken</c> — the bearer token for the claim-signing API. Unset means
	/// unauthenticated.
	/// </summary>
	public const string AuthTokenKey = "Work:Anchor:AuthToken";

	public string CprBaseUrl { get; }
	public string CprApiBaseUrl { get; }
	public TimeSpan Cadence { get; }
	public string RegistryOperator { get; }
	public string? AuthToken { get; }

	/// <summary>
	/// Resolves the endpoints, defaulting each from <paramref name="devMode"/>. A configured
	/// value always wins.
	/// </summary>
	public WorkAnchorOptions(IConfiguration configuration, bool devMode)
	{
		ArgumentNullException.ThrowIfNull(configuration);

		// A configured base URL overrides the default; otherwise dev mode uses 61535 and all other
		// modes use the client service port 61035.
		CprBaseUrl = Trimmed(configuration[CprBaseUrlKey])
			?? $"http://127.0.0.1:{(devMode ? 61_535 : CprClientServicePort)}";
		// Outside dev mode with no override this is the empty string, not null.
		CprApiBaseUrl = Trimmed(configuration[CprApiBaseUrlKey])
			?? (devMode ? $"http://127.0.0.1:{CprDevApiPort}" : "");
		// An unparseable, zero or negative cadence falls back to five minutes, so the tick
		// interval is always positive.
		Cadence = TimeSpan.TryParse(configuration[CadenceKey], out var cadence) && cadence > TimeSpan.Zero
			? cadence : TimeSpan.FromMinutes(5);
		RegistryOperator = Trimmed(configuration[RegistryOperatorKey]) ?? "catalog-work";
		AuthToken = Trimmed(configuration[AuthTokenKey]);
	}

	public WorkAnchorOptions(string cprBaseUrl, string cprApiBaseUrl, TimeSpan cadence,
		string registryOperator = "catalog-work", string? authToken = null)
	{
		CprBaseUrl = cprBaseUrl;
		CprApiBaseUrl = cprApiBaseUrl;
		Cadence = cadence;
		RegistryOperator = registryOperator;
		// Only the token is trimmed here; the other values are stored exactly as passed.
		AuthToken = Trimmed(authToken);
	}

	private static string? Trimmed(string? value) =>
		string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');

	/// <summary>
	/// CPR's registry type for the session stream's anchors.
	/// </summary>
	public const string SessionRegistryType = "work_session";
}
