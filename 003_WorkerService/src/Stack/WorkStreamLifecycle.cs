using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WorkerService.Anchor;
using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Hub;

namespace WorkerService.Stack;

public interface IWorkStreamLifecycle
{
    /// <summary>The workspace's work stream for <paramref name="taskRef"/>, made on first use.</summary>
    Task<W012WorkStream> EnsureStreamAsync(string workspaceId, string taskRef = "", CancellationToken ct = default);
}

/// <summary>
/// Makes a work stream once: one asset id vended through the hub, registered with a small
/// descriptor, and the row stored with the vended operator and the registration claim.
/// </summary>
public sealed class WorkStreamLifecycle : IWorkStreamLifecycle
{
    private const string Kind = "work";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWorkAssetIdVendor _vendor;
    private readonly IWorkAssetRegistrar _registrar;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WorkStreamLifecycle(IServiceScopeFactory scopeFactory, IWorkAssetIdVendor vendor, IWorkAssetRegistrar registrar)
    {
        _scopeFactory = scopeFactory;
        _vendor = vendor;
        _registrar = registrar;
    }

    public async Task<W012WorkStream> EnsureStreamAsync(string workspaceId, string taskRef = "", CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
            var existing = await db.W012WorkStreams.AsNoTracking()
                .FirstOrDefaultAsync(s => s.WorkspaceId == workspaceId && s.TaskRef == taskRef, ct).ConfigureAwait(false);
            if (existing != null) return existing;

            // The token is derived from the stream's identity, so a retry after a crash is vended
            // and registered under the same key.
            var token = Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes($"work-stream|{workspaceId}|{taskRef}")))[..48];
            var vended = await _vendor.AcquireAsync(1, token, ct: ct).ConfigureAwait(false);
            var assetId = vended.AssetIds[0];
            var descriptor = JsonSerializer.SerializeToUtf8Bytes(new { kind = Kind, workspaceId, taskRef });
            var claimId = await _registrar.RegisterAsync(assetId, descriptor, "application/json", token, ct).ConfigureAwait(false);

            var stream = new W012WorkStream
            {
                WorkspaceId = workspaceId,
                TaskRef = taskRef,
                AssetId = assetId,
                CprOperatorId = vended.OperatorId,
                RegistrationClaimId = claimId,
                PartyStreamGenesisId = "",
                Kind = Kind,
                CreatedAt = DateTime.UtcNow,
            };
            db.W012WorkStreams.Add(stream);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return stream;
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// Finds the delegation grant this machine anchors under: an active grant for its fingerprint
/// carrying an <c>anchor</c> operation open to the work-session registry type.
/// </summary>
public sealed class WorkGrantResolver
{
    private readonly WorkRegistryClient _registry;

    public WorkGrantResolver(WorkRegistryClient registry)
    {
        _registry = registry;
    }

    public async Task<string?> ResolveAnchorGrantAsync(string machineFingerprint, DateTime nowUtc, CancellationToken ct = default)
    {
        var grants = await _registry.ListActiveGrantsAsync(machineFingerprint, ct).ConfigureAwait(false);
        return grants.FirstOrDefault(g => g.Operations.Any(o =>
                o.Op == "anchor"
                && (o.RegistryTypes is null || o.RegistryTypes.Contains(WorkAnchorOptions.SessionRegistryType))))
            ?.GrantClaimId;
    }
}
