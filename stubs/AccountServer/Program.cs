// Starts the account server stand-in (see AccountServerApp.cs):
//   dotnet run --project stubs/AccountServer -- --login L --password P [--url http://127.0.0.1:5080] [--services http://127.0.0.1:5070]
//     [--team TITLE]... [--team-preset "CONTENT[:symbol,exchange,section,timeframe]"]...
//     [--update-version V [--update-required]] [--cloud-sync]
// --services names the market services stand-in (stubs/MarketServices) in the sign-in reply.
using TradeApp.Stubs.AccountServer;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
string[] Args(string name) => [.. args.Where((a, i) => i > 0 && args[i - 1] == name)];

if (Arg("--login") is not { } login || Arg("--password") is not { } password)
{
    Console.Error.WriteLine("usage: AccountServer --login L --password P [--url http://127.0.0.1:5080] [--services http://127.0.0.1:5070]");
    return 2;
}

var app = AccountServerApp.Build(new AccountServerOptions
{
    Login = login, Password = password, Url = Arg("--url") ?? "http://127.0.0.1:5080", Services = Arg("--services"),
    Teams = Args("--team"), TeamPresets = Args("--team-preset"),
    UpdateVersion = Arg("--update-version"), UpdateRequired = args.Contains("--update-required"), CloudSync = args.Contains("--cloud-sync"),
});
await app.StartAsync();
Console.WriteLine($"Account server stand-in for '{login}' on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
return 0;
