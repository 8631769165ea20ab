// Starts the stand-in prop servers (see PropServersApp.cs):
//   dotnet run --project stubs/PropServers -- --login L --password P [--host 127.0.0.1] [--port 8050]
// The login server listens on --port, the trading, market-data and history servers on the next three.
using TradeApp.Stubs.PropServers;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

await using var app = PropServersApp.Start(new PropServersOptions
{
    Login = Arg("--login") ?? "trader",
    Password = Arg("--password") ?? "secret",
    Host = Arg("--host") ?? "127.0.0.1",
    Port = int.Parse(Arg("--port") ?? "8050", System.Globalization.CultureInfo.InvariantCulture),
});
Console.WriteLine($"Stand-in prop servers: login {app.LoginPort}, trading {app.TradingPort}, market data {app.MarketDataPort}, history {app.HistoryPort}");
Console.WriteLine("Ctrl+C stops them.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
