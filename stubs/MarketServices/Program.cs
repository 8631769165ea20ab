// Starts the market services stand-in (see MarketServicesApp.cs):
//   dotnet run --project stubs/MarketServices -- [--url http://127.0.0.1:5070] [--exchange http://127.0.0.1:5090]
using TradeApp.Stubs.MarketServices;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var app = MarketServicesApp.Build(new MarketServicesOptions { Url = Arg("--url") ?? "http://127.0.0.1:5070", Exchange = Arg("--exchange") ?? "http://127.0.0.1:5090" });
await app.StartAsync();
Console.WriteLine($"Market services stand-in (listing, history, open interest, density lifetime) on {string.Join(", ", app.Urls)}, from the exchange at {Arg("--exchange") ?? "http://127.0.0.1:5090"}");
await app.WaitForShutdownAsync();
