namespace Security.Stubs;

/// <summary>Starts the stand-in program: dotnet run --project stubs -- [port] (default 5590).</summary>
public static class StandInProgram
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5590;
        await using var server = await StandInServer.StartAsync(port, quiet: false);
        Console.WriteLine($"stand-ins listening on {server.BaseUrl}");
        await Task.Delay(Timeout.Infinite);
    }
}
