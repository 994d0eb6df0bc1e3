/*
 * Sets up and runs the worker's web host. It registers settings, two Npgsql database contexts, the
 * hub, registry, EFS and identity clients, the anchor hosted services and the legacy sign-in
 * services, then builds the app. Both databases are migrated inside a temporary scope before
 * RunAsync starts the hosted services. Session post-processing is queued for when the host reports
 * it has started, and the legacy auth routes are mapped with the configured on/off switch.
 */
using Catalog.CanonicalJson;
using Catalog.Dashboard;
using Catalog.ModuleIpc;
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data;
using RecorderLib.Events;
using RecorderLib.Recording;
using WorkerService;
using WorkerService.Anchor;
using WorkerService.Data;
using WorkerService.Hub;
using WorkerService.LegacyAuth;
using WorkerService.Services;
using WorkerService.Stack;
using WorkerService.Storage;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
// Built directly from configuration rather than resolved from the container, so IsDevMode can feed
// WorkAnchorOptions at registration time, before the container exists.
var settings = new WorkerSettings(config);
var services = builder.Services;

services.AddSingleton(settings);
services.AddDbContext<WorkerDbContext>(o => o.UseNpgsql(config.GetConnectionString("Worker")));
services.AddDbContext<RecorderDbContext>(o => o.UseNpgsql(config.GetConnectionString("Recorder")));
services.AddSingleton<CatalogLogger>();
services.AddSingleton<RecorderEventBus>();
services.AddSingleton(new FfmpegHelper(config["Recorder:FfmpegPath"] ?? "ffmpeg"));
services.AddSingleton<SessionPostProcessor>();
services.AddSingleton(new WorkAnchorOptions(config, settings.IsDevMode));
services.AddHttpClient<WorkRegistryClient>();
services.AddSingleton(new EfsClientServiceOptions((config["Efs:BaseUrl"] ?? "").TrimEnd('/')));
services.AddHttpClient<EfsLifecycleClient>();
services.AddSingleton<ICanonicalJsonSerializer, JcsSerializer>();
// A new random Ed25519 key on each process start, so the public key other modules see changes with
// every restart.
services.AddSingleton(ModuleIdentity.Generate());
services.AddSingleton<ICrossModulePublicKeyDirectory, InMemoryCrossModulePublicKeyDirectory>();
// GetValue<int> returns 0 when Dashboard:Port is unset, so the hub client then gets port 0.
services.AddSingleton<IWorkHubClient>(sp => new WorkHubClient(
    config.GetValue<int>("Dashboard:Port"),
    sp.GetRequiredService<ModuleIdentity>(),
    sp.GetRequiredService<ICrossModulePublicKeyDirectory>(),
    sp.GetRequiredService<CatalogLogger>()));
services.AddSingleton<IWorkAssetIdVendor, HubWorkAssetIdVendor>();
services.AddSingleton<IWorkAssetRegistrar, HubWorkAssetRegistrar>();
services.AddSingleton<ConfiguredWorkIdentityProvider>();
// Points the interface at the same singleton, so code that takes the concrete type (for
// AnchorGrantClaimId or the seed file) and code that takes the interface share one instance.
services.AddSingleton<IWorkIdentityProvider>(sp => sp.GetRequiredService<ConfiguredWorkIdentityProvider>());
services.AddSingleton<IWorkStreamLifecycle, WorkStreamLifecycle>();
services.AddSingleton<WorkGrantResolver>();
services.AddSingleton<IWorkClaimSignerFactory, WorkClaimSignerFactory>();
services.AddScoped<IWorkAnchorRepository, EfWorkAnchorRepository>();
services.AddHostedService<WorkAnchorLeafRecorder>();
services.AddHostedService<WorkAnchorTicker>();
services.AddSingleton<AuthService>();
services.AddSingleton<LegacyLoginService>();
services.AddScoped<TaskService>();

var app = builder.Build();

// DbContexts are scoped, so they are resolved from a scope made just for migration and disposed
// with it.
using (var scope = app.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().Database.MigrateAsync();
    await scope.ServiceProvider.GetRequiredService<RecorderDbContext>().Database.MigrateAsync();
}

// Recovery runs once the hosted services (the leaf recorder among them) are listening.
app.Lifetime.ApplicationStarted.Register(() =>
    _ = app.Services.GetRequiredService<SessionPostProcessor>().ProcessPendingSessionsAsync());
app.MapLegacyAuthRoutes(config.GetValue<bool>("LegacyAuth:Enabled"));

await app.RunAsync();

public partial class Program;
