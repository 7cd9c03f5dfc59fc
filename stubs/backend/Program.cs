// Starts the backend stand-in (see BackendStandIn.cs):
// dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080 --account user@example.com:secret [--account ...] [--updates DIR]
using ValdaLix.Backend;

string urls = "http://127.0.0.1:5080";
var accounts = new Dictionary<string, string>();
string? updatesDir = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--urls": urls = args[i + 1]; break;
        case "--account":
            string[] account = args[i + 1].Split(':', 2);
            accounts[account[0]] = account.Length > 1 ? account[1] : "";
            break;
        case "--updates": updatesDir = args[i + 1]; break;
        default:
            Console.Error.WriteLine($"unknown argument {args[i]}");
            return 1;
    }
}

new BackendStandIn(accounts, updatesDir).Build(urls).Run();
return 0;
