using Microsoft.Extensions.Configuration;

namespace WorkerService;

/// <summary>The worker's own switches from settings.</summary>
public sealed class WorkerSettings
{
    public const string DevModeKey = "Worker:DevMode";

    public WorkerSettings(IConfiguration configuration)
    {
        IsDevMode = configuration.GetValue<bool>(DevModeKey);
    }

    /// <summary>Development mode: local default endpoints where none is configured.</summary>
    public bool IsDevMode { get; }
}
