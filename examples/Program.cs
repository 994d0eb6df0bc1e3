// One short example per library: dotnet run --project examples -- crypto|claims|ipc|recorder
using Security.Examples;

switch (args.FirstOrDefault())
{
    case "crypto": CryptoExample.Run(); break;
    case "claims": ClaimsExample.Run(); break;
    case "ipc": IpcExample.Run(); break;
    default:
        Console.WriteLine("usage: dotnet run --project examples -- crypto|claims|ipc");
        return 1;
}
return 0;
