using System.Text.Json;

namespace WorkerService.Hub;

/// <summary>Work's side of the dashboard hub: signed requests to a peer module and their results.</summary>
public interface IWorkHubClient
{
    bool IsConnected { get; }

    Task EnsureModuleRegisteredAsync(string peerServiceId, CancellationToken ct = default);

    Task<JsonElement> SendAndAwaitAsync(
        string peerServiceId,
        string mode,
        Func<string, string, byte[]> canonicalBuilder,
        IReadOnlyDictionary<string, object?> extraFields,
        CancellationToken ct = default,
        TimeSpan? timeout = null);
}

/// <summary>A hub call that failed, with the hub's or the peer's code.</summary>
public sealed class WorkHubException : Exception
{
    public WorkHubException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}

/// <summary>Asset ids vended by CPR, with the operator that vended them.</summary>
public sealed record VendedWorkAssetIds(string OperatorId, IReadOnlyList<string> AssetIds);

public interface IWorkAssetIdVendor
{
    Task<VendedWorkAssetIds> AcquireAsync(
        int count, string idempotencyToken, string format = "shuffled", CancellationToken ct = default);
}

public interface IWorkAssetRegistrar
{
    /// <summary>Registers <paramref name="assetId"/> with its descriptor and returns the registration claim id.</summary>
    Task<string> RegisterAsync(
        string assetId, byte[] descriptorBytes, string mimeType, string idempotencyToken, CancellationToken ct = default);
}
