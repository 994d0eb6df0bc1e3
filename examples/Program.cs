// One short example per library: dotnet run --project examples -- crypto|claims|ipc|recorder
using Security.Examples;

switch (args.FirstOrDefault())
{
    case "crypto": CryptoExample.Run(); break;
    case "claims": ClaimsExample.Run(); break;
    case "ipc": IpcExample.Run(); break;
    case "recorder": await RecorderExample.RunAsync(); break;
    default:
        Console.WriteLine("usage: dotnet run --project examples -- crypto|claims|ipc|recorder");
        return 1;
}
return 0;
