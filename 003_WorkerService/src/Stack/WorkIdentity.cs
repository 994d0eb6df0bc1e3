using Microsoft.Extensions.Configuration;

namespace WorkerService.Stack;

/// <summary>Who the worker acts as: the workspace, this machine's key fingerprint and the CPR operator.</summary>
public sealed record WorkActingIdentity(string WorkspaceId, string MachineFingerprint, string CprOperatorId);

public interface IWorkIdentityProvider
{
    /// <summary>The acting identity, or null when none is set up.</summary>
    Task<WorkActingIdentity?> GetActingIdentityAsync(CancellationToken ct = default);
}

/// <summary>
/// The acting identity from settings (<c>Work:Identity:*</c>), with the configured anchor grant
/// and the dev signing seed file.
/// </summary>
public sealed class ConfiguredWorkIdentityProvider : IWorkIdentityProvider
{
    public const string WorkspaceIdKey = "Work:Identity:WorkspaceId";
    public const string MachineFingerprintKey = "Work:Identity:MachineFingerprint";
    public const string CprOperatorIdKey = "Work:Identity:CprOperatorId";
    public const string AnchorGrantClaimIdKey = "Work:Identity:AnchorGrantClaimId";
    public const string SigningKeySeedFileKey = "Registry:SigningKeySeedFile";

    private readonly WorkActingIdentity? _acting;

    public ConfiguredWorkIdentityProvider(IConfiguration configuration)
    {
        var workspaceId = Value(configuration, WorkspaceIdKey);
        var fingerprint = Value(configuration, MachineFingerprintKey);
        var operatorId = Value(configuration, CprOperatorIdKey);
        _acting = workspaceId is null || fingerprint is null || operatorId is null
            ? null
            : new WorkActingIdentity(workspaceId, fingerprint, operatorId);
        AnchorGrantClaimId = Value(configuration, AnchorGrantClaimIdKey);
        SigningKeySeedFile = Value(configuration, SigningKeySeedFileKey);
    }

    public string? AnchorGrantClaimId { get; }

    public string? SigningKeySeedFile { get; }

    public Task<WorkActingIdentity?> GetActingIdentityAsync(CancellationToken ct = default) => Task.FromResult(_acting);

    private static string? Value(IConfiguration configuration, string key) =>
        string.IsNullOrWhiteSpace(configuration[key]) ? null : configuration[key]!.Trim();
}
