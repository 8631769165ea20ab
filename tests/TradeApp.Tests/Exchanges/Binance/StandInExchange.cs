using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using System.Reflection;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.SoundNotifications;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.TradingSystem;
using TradeApp.Stubs.Exchange;

namespace TradeApp.Tests.Exchanges.Binance;

/// <summary>
/// The stand-in exchange (stubs/Exchange), started once in this process on a free port that
/// TRADEAPP_BINANCE_ENDPOINT names before the connector first reads it (BinanceConsts reads it once);
/// likewise the Bybit, OKX, Bitget, MEXC, Hyperliquid, Aster and Binance Alpha dialects, each on its own port (TRADEAPP_BYBIT_ENDPOINT, ...).
/// </summary>
internal static class StandInExchange
{
    internal static readonly string ApiKey = new('a', 64);
    internal static readonly string SecretKey = new('b', 64);
    internal const string Passphrase = "stand-in";
    /// <summary>The listeners that hold the ports FreeUrl gave, stopped just before the stand-ins bind them.</summary>
    private static readonly List<TcpListener> Probes = [];
    private static readonly string Url = FreeUrl();
    private static readonly string BybitUrl = FreeUrl();
    private static readonly string OkxUrl = FreeUrl();
    private static readonly string BitgetUrl = FreeUrl();
    private static readonly string MexcUrl = FreeUrl();
    private static readonly string HyperliquidUrl = FreeUrl();
    private static readonly string AsterUrl = FreeUrl();
    private static readonly string BinanceAlphaUrl = FreeUrl();
    /// <summary>The wallet whose agent approvals the Aster dialect accepts.</summary>
    internal static readonly Nethereum.Signer.EthECKey AsterWallet = new(new string('1', 64));
    /// <summary>The wallet whose agent approvals the Hyperliquid dialect accepts.</summary>
    internal static readonly Nethereum.Signer.EthECKey HyperliquidWallet = new(new string('3', 64));
    private static readonly string KucoinUrl = FreeUrl();
    private static readonly string GateIoUrl = FreeUrl();
    private static readonly (string BingX, string UpBit, string Coinbase, string Kraken) MarketDataUrls = (FreeUrl(), FreeUrl(), FreeUrl(), FreeUrl());
    private static readonly Lazy<Task<WebApplication>> Server;
    /// <summary>The main endpoint of a stand-in that serves another dialect, which no test calls.</summary>
    private const string AnyPort = "http://127.0.0.1:0";
    private static bool _started;

    static StandInExchange()
    {
        Server = new(async () =>
        {
            Probes.ForEach(probe => probe.Stop());
            // Each other exchange's dialect is served by a stand-in of its own, so that its test has its account to itself.
            foreach (var dialect in new[] { new ExchangeOptions { Url = AnyPort, BybitUrl = BybitUrl, ApiKey = ApiKey, SecretKey = SecretKey },
                         new ExchangeOptions { Url = AnyPort, OkxUrl = OkxUrl, ApiKey = ApiKey, SecretKey = SecretKey, Passphrase = Passphrase },
                         new ExchangeOptions { Url = AnyPort, BitgetUrl = BitgetUrl, ApiKey = ApiKey, SecretKey = SecretKey, Passphrase = Passphrase },
                         new ExchangeOptions { Url = AnyPort, MexcUrl = MexcUrl, ApiKey = ApiKey, SecretKey = SecretKey },
                         new ExchangeOptions { Url = AnyPort, KucoinUrl = KucoinUrl, ApiKey = ApiKey, SecretKey = SecretKey, Passphrase = Passphrase } })
                await ExchangeApp.Build(dialect).StartAsync();
            await ExchangeApp.Build(new ExchangeOptions { Url = AnyPort, HyperliquidUrl = HyperliquidUrl, HyperliquidWallet = HyperliquidWallet.GetPublicAddress(), ApiKey = ApiKey, SecretKey = SecretKey }).StartAsync();
            await ExchangeApp.Build(new ExchangeOptions { Url = AnyPort, AsterUrl = AsterUrl, AsterWallet = AsterWallet.GetPublicAddress(), ApiKey = ApiKey, SecretKey = SecretKey }).StartAsync();
            await ExchangeApp.Build(new ExchangeOptions { Url = AnyPort, BinanceAlphaUrl = BinanceAlphaUrl, ApiKey = ApiKey, SecretKey = SecretKey }).StartAsync();
            await ExchangeApp.Build(new ExchangeOptions { Url = AnyPort, GateIoUrl = GateIoUrl, ApiKey = ApiKey, SecretKey = SecretKey }).StartAsync();
            await ExchangeApp.Build(new ExchangeOptions
            {
                Url = AnyPort, ApiKey = ApiKey, SecretKey = SecretKey,
                BingXUrl = MarketDataUrls.BingX, UpBitUrl = MarketDataUrls.UpBit, CoinbaseUrl = MarketDataUrls.Coinbase, KrakenUrl = MarketDataUrls.Kraken,
            }).StartAsync();
            var app = ExchangeApp.Build(new ExchangeOptions { Url = Url, ApiKey = ApiKey, SecretKey = SecretKey, Seed = 11 });
            await app.StartAsync();
            return app;
        });
    }

    /// <summary>
    /// A free port under the system's ephemeral range (from 32768): the stand-ins bind theirs only at the first
    /// test that needs them, and a port the system handed out meanwhile to an outgoing connection could be taken.
    /// Its probe holds it until then (Probes), so no later call is given the same port.
    /// </summary>
    private static string FreeUrl()
    {
        while (true)
        {
            var probe = new TcpListener(IPAddress.Loopback, Random.Shared.Next(20_000, 32_000));
            try { probe.Start(); }
            catch (SocketException) { continue; }
            Probes.Add(probe);
            return $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        }
    }

    [ModuleInitializer]
    internal static void PointTheConnectorHere()
    {
        Environment.SetEnvironmentVariable("TRADEAPP_BINANCE_ENDPOINT", Url);
        Environment.SetEnvironmentVariable("TRADEAPP_BYBIT_ENDPOINT", BybitUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_OKX_ENDPOINT", OkxUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_BITGET_ENDPOINT", BitgetUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_MEXC_ENDPOINT", MexcUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_HYPERLIQUID_ENDPOINT", HyperliquidUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_ASTER_ENDPOINT", AsterUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_BINANCEALPHA_ENDPOINT", BinanceAlphaUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_KUCOIN_ENDPOINT", KucoinUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_GATEIO_ENDPOINT", GateIoUrl);
        Environment.SetEnvironmentVariable("TRADEAPP_BINGX_ENDPOINT", MarketDataUrls.BingX);
        Environment.SetEnvironmentVariable("TRADEAPP_UPBIT_ENDPOINT", MarketDataUrls.UpBit);
        Environment.SetEnvironmentVariable("TRADEAPP_COINBASE_ENDPOINT", MarketDataUrls.Coinbase);
        Environment.SetEnvironmentVariable("TRADEAPP_KRAKEN_ENDPOINT", MarketDataUrls.Kraken);
    }

    /// <summary>
    /// Starts the stand-in, and once what the program's start gives the connector (the tests run
    /// ProgramCore and TradingCore in their test mode, which starts neither): TradingCore's exchanges (TradingCore.Initialize) and the
    /// exchanges database, with Binance's market data on for both markets (its settings' defaults);
    /// then ProgramCore's notification provider (InitializeServices) and clock (StartUserServices,
    /// after TradingCore's fast clock), which the connections and the DOM use.
    /// </summary>
    internal static async Task StartAsync()
    {
        await Windows.HeadlessSetup.SignInAsync();
        lock (Server)
        {
            if (!_started)
            {
                if (!TradingCore.ExchangeStorage.Contains(ExchangeType.Binance))
                    TradingCore.Initialize();
                new ExchangeDBContext().Dispose();
                var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
                exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
                Set(nameof(ProgramCore.NotificationProvider), ProgramCore.NotificationProvider ?? new NotificationProvider());
                Set(nameof(ProgramCore.Clock), ProgramCore.Clock ?? new Clock());
                _started = true;
            }
        }

        await Server.Value;
    }

    private static void Set(string property, object value) =>
        typeof(ProgramCore).GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);
}
