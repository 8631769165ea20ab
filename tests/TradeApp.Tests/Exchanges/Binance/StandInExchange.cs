using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using TradeApp.Core.Product;
using TradeApp.Stubs.Exchange;

namespace TradeApp.Tests.Exchanges.Binance;

/// <summary>
/// The stand-in exchange (stubs/Exchange), started once in this process on a free port that
/// TRADEAPP_BINANCE_ENDPOINT names before the connector first reads it (BinanceConsts reads it once).
/// </summary>
internal static class StandInExchange
{
    internal static readonly string ApiKey = new('a', 64);
    internal static readonly string SecretKey = new('b', 64);
    private static readonly string Url;
    private static readonly Lazy<Task<WebApplication>> Server;

    static StandInExchange()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Server = new(async () =>
        {
            var app = ExchangeApp.Build(new ExchangeOptions { Url = Url, ApiKey = ApiKey, SecretKey = SecretKey, Seed = 11 });
            await app.StartAsync();
            return app;
        });
    }

    [ModuleInitializer]
    internal static void PointTheConnectorHere() => Environment.SetEnvironmentVariable("TRADEAPP_BINANCE_ENDPOINT", Url);

    /// <summary>Starts the stand-in, and the product mode as the program's start sets it (AppGlobal).</summary>
    internal static Task StartAsync()
    {
        lock (Server)
            if (!ProductContext.IsInitialized)
                ProductContext.Initialize();
        return Server.Value;
    }
}
