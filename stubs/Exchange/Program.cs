// Starts the stand-in exchange (see ExchangeApp.cs):
//   dotnet run --project stubs/Exchange -- [--url http://127.0.0.1:5090] [--api-key K --secret-key S] [--list-later SYMBOLUSDT [--list-delay SECONDS]]
// Without a key pair it makes one and prints it; signed calls take only that pair. --list-later
// lists one more symbol on both markets after the delay (60 s unless given).
using System.Security.Cryptography;
using TradeApp.Stubs.Exchange;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var options = new ExchangeOptions
{
    Url = Arg("--url") ?? "http://127.0.0.1:5090",
    ApiKey = Arg("--api-key") ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
    SecretKey = Arg("--secret-key") ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
    ListLater = Arg("--list-later"),
    ListDelay = TimeSpan.FromSeconds(double.Parse(Arg("--list-delay") ?? "60", System.Globalization.CultureInfo.InvariantCulture)),
};
var app = ExchangeApp.Build(options);
await app.StartAsync();
Console.WriteLine($"Stand-in exchange (Binance spot and futures) on {string.Join(", ", app.Urls)}");
Console.WriteLine($"API key: {options.ApiKey}\nSecret key: {options.SecretKey}");
await app.WaitForShutdownAsync();
