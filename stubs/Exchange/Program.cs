// Starts the stand-in exchange (see ExchangeApp.cs):
//   dotnet run --project stubs/Exchange -- [--url http://127.0.0.1:5090] [--api-key K --secret-key S]
//       [--bybit-url http://127.0.0.1:5091] [--okx-url http://127.0.0.1:5092]
//       [--bitget-url http://127.0.0.1:5093] [--passphrase P] [--list-later SYMBOLUSDT [--list-delay SECONDS]]
//       [--mexc-url http://127.0.0.1:5094]
//       [--hyperliquid-url http://127.0.0.1:5096 [--hyperliquid-wallet 0xADDRESS]] [--aster-url http://127.0.0.1:5099 [--aster-wallet 0xADDRESS]]
//       [--binancealpha-url http://127.0.0.1:5100]
//       [--kucoin-url http://127.0.0.1:5101]
//       [--gateio-url http://127.0.0.1:5106]
//       [--bingx-url http://127.0.0.1:5102] [--upbit-url http://127.0.0.1:5103] [--coinbase-url http://127.0.0.1:5104] [--kraken-url http://127.0.0.1:5105]
//   (each other exchange's dialect is served on its own port only when its option is given)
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
    BybitUrl = Arg("--bybit-url"),
    OkxUrl = Arg("--okx-url"),
    BitgetUrl = Arg("--bitget-url"),
    MexcUrl = Arg("--mexc-url"),
    HyperliquidUrl = Arg("--hyperliquid-url"),
    HyperliquidWallet = Arg("--hyperliquid-wallet"),
    AsterUrl = Arg("--aster-url"),
    AsterWallet = Arg("--aster-wallet"),
    BinanceAlphaUrl = Arg("--binancealpha-url"),
    KucoinUrl = Arg("--kucoin-url"),
    GateIoUrl = Arg("--gateio-url"),
    BingXUrl = Arg("--bingx-url"),
    UpBitUrl = Arg("--upbit-url"),
    CoinbaseUrl = Arg("--coinbase-url"),
    KrakenUrl = Arg("--kraken-url"),
    Passphrase = Arg("--passphrase") ?? "stand-in",
    ListLater = Arg("--list-later"),
    ListDelay = TimeSpan.FromSeconds(double.Parse(Arg("--list-delay") ?? "60", System.Globalization.CultureInfo.InvariantCulture)),
};
var app = ExchangeApp.Build(options);
await app.StartAsync();
Console.WriteLine($"Stand-in exchange (Binance spot and futures; other dialects as given) on {string.Join(", ", app.Urls)}");
Console.WriteLine($"API key: {options.ApiKey}\nSecret key: {options.SecretKey}\nPassphrase (OKX, Bitget, KuCoin): {options.Passphrase}");
await app.WaitForShutdownAsync();
