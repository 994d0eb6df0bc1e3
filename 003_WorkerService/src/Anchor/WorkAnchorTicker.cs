using Catalog.CanonicalJson;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WorkerService.Data;
using WorkerService.Stack;

namespace WorkerService.Anchor;

/// <summary>The anchor tick: every <see cref="WorkAnchorOptions.Cadence"/>, one anchor cycle per chain.</summary>
public sealed class WorkAnchorTicker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IWorkIdentityProvider _identity;
    private readonly IWorkClaimSignerFactory _signers;
    private readonly WorkAnchorOptions _options;
    private readonly ILogger<WorkAnchorTicker> _logger;

    public WorkAnchorTicker(IServiceScopeFactory scopeFactory, IWorkIdentityProvider identity,
        IWorkClaimSignerFactory signers, WorkAnchorOptions options, ILogger<WorkAnchorTicker> logger)
    {
        _scopeFactory = scopeFactory;
        _identity = identity;
        _signers = signers;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("anchor: tick started (cadence {Cadence})", _options.Cadence);
        using var timer = new PeriodicTimer(_options.Cadence);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                await TickAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "anchor: tick failed");
            }
        }
    }

    /// <summary>Runs one anchor cycle for every chain, signed for the acting identity.</summary>
    public async Task TickAsync(CancellationToken ct)
    {
        var acting = await _identity.GetActingIdentityAsync(ct).ConfigureAwait(false);
        if (acting is null) return;
        var signer = _signers.Create(acting);

        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<WorkerDbContext>();
        var chains = await db.W012AnchorChains.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        foreach (var chain in chains)
        {
            await WorkAnchorCycle.RunOnceAsync(chain, services.GetRequiredService<IWorkAnchorRepository>(), signer,
                services.GetRequiredService<WorkRegistryClient>(), services.GetRequiredService<ICanonicalJsonSerializer>(),
                _options, DateTime.UtcNow, _logger, ct).ConfigureAwait(false);
        }
    }
}
