using System.Text.Json;

using Catalog.Dashboard;
using Catalog.ModuleIpc;

namespace WorkerService.Hub;

/// <summary>
/// Work's wire for the module IPC contract — a thin wrapper over the reusable
/// <see cref="ModuleHubClient"/>, scoped to Work's dashboard port.
/// </summary>
public sealed class WorkHubClient : IWorkHubClient, IAsyncDisposable
{
    /// <summary>Work's own module <c>serviceId</c>.</summary>
    public const string LocalServiceId = "work";

    /// <summary>The asset counterpart (CPR).</summary>
    public const string CprPeer = "cpr";

    /// <summary>The identity counterpart (CID).</summary>
    public const string CidPeer = "cid";

    /// <summary>
    /// Env var that turns the reconnect loop off: set to "1" or "true" (matched case-insensitively).
    /// </summary>
    public const string DisableEnvVar = "CATALOG_WORK_NO_DASHBOARD";

    private readonly ModuleHubClient _client;

    /// <summary>
    /// Constructed by DI. Wires Work's identity + the peer-public-key directory into
    /// <see cref="ModuleHubClient"/>, with <see cref="WorkHubException"/> as its exception mapper.
    /// </summary>
    /// <param name="disableReconnectLoop">
    /// Test seam: constructs a client with the loop off; the <c>CATALOG_WORK_NO_DASHBOARD</c> env var
    /// turns it off as well.
    /// </param>
    public WorkHubClient(
        int dashboardPort,
        ModuleIdentity identity,
        ICrossModulePublicKeyDirectory peerDirectory,
        CatalogLogger log,
        TimeProvider? time = null,
        bool disableReconnectLoop = false)
    {
        // Hub failures surface as WorkHubException with the hub's code and message; the third
        // factory argument is dropped.
        _client = new ModuleHubClient(
            dashboardPort,
            serviceId: LocalServiceId,
            identity: identity,
            peerDirectory: peerDirectory,
            log: log,
            exceptionFactory: static (code, message, _) => new WorkHubException(code, message),
            registerSelfFirst: false,
            time: time,
            disableReconnectLoop: disableReconnectLoop || EnvVarDisablesLoop());
    }

    private static bool EnvVarDisablesLoop()
    {
        string? v = Environment.GetEnvironmentVariable(DisableEnvVar);
        // Only "1" or any casing of "true" disables; other values such as "yes" or "0", and an
        // unset variable, leave the loop on.
        return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool IsConnected => _client.IsConnected;

    /// <inheritdoc />
    /// <remarks>Delegates to <see cref="ModuleHubClient.EnsureModuleRegisteredAsync"/>.</remarks>
    public Task EnsureModuleRegisteredAsync(string peerServiceId, CancellationToken ct = default) =>
        _client.EnsureModuleRegisteredAsync(peerServiceId, ct);

    /// <inheritdoc />
    /// <remarks>Delegates to <see cref="ModuleHubClient.SendRequestAsync"/>.</remarks>
    public Task<JsonElement> SendAndAwaitAsync(
        string peerServiceId,
        string mode,
        Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?> extraFields,
        CancellationToken ct = default,
        TimeSpan? timeout = null) =>
        _client.SendRequestAsync(peerServiceId, mode, canonicalBuilder, extraFields, ct, timeout);

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
