// The one stand-in program: the dashboard hub (with the CPR peer), the CPR registry, the task server
// with its sign-in back end, and EFS, all on one loopback port; their paths don't collide.
using Catalog.Dashboard;
using Microsoft.Extensions.Logging.Abstractions;

namespace Security.Stubs;

public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app)
    {
        _app = app;
    }

    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Starts the stand-ins on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static async Task<StandInServer> StartAsync(int port, string? dataFile = null, string operatorId = "cpr-standin",
        bool quiet = true)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        if (quiet) builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();

        var cpr = new CprRegistryStandIn();
        cpr.Map(app);
        new DashboardHubStandIn(cpr, operatorId, new CatalogLogger(NullLogger<CatalogLogger>.Instance)).Map(app);
        new TaskServerStandIn(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")).Map(app);
        new EfsStandIn(Path.Combine(Path.GetTempPath(), "efs-standin")).Map(app);

        var server = new StandInServer(app);
        await app.StartAsync();
        server.Port = new Uri(app.Urls.First()).Port;
        return server;
    }

    /// <summary>Completes when the program is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
