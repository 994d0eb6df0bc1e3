namespace Security.Stubs;

/// <summary>
/// Starts the stand-in program: dotnet run --project stubs -- [port] [CPR operator id]
/// (defaults 5590 and cpr-standin).
/// </summary>
public static class StandInProgram
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5590;
        var operatorId = args.Length > 1 ? args[1] : "cpr-standin";
        await using var server = await StandInServer.StartAsync(port, operatorId: operatorId, quiet: false);
        Console.WriteLine($"stand-ins listening on {server.BaseUrl}");
        await server.WaitForShutdownAsync();
    }
}
