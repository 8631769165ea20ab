using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace TradeApp.Tests.Exchanges.BinanceAlpha;

/// <summary>
/// Binance Alpha's market data as the program joins it (switched on in the market-data filters, no
/// connection), pointed by TRADEAPP_BINANCEALPHA_ENDPOINT at the stand-in exchange's Alpha dialect:
/// its symbols (named by their tokens) and a book that moves by its stream's updates, with no resync.
/// </summary>
public sealed class BinanceAlphaStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsLoadByTokenAndTheBookMoves()
    {
        await StandInExchange.StartAsync();
        var logged = new Logged();
        var previous = Log.Logger;
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(logged).CreateLogger();
        try
        {
            var exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha];
            exchange.IsConnectSpot = exchange.MarketDataProvider.IsUserEnabled = true;
            Assert.True(await exchange.ConnectMarketDataAsync(null!));

            var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "BTCUSDT");
            Assert.Equal("BTC/USDT", symbol.Title);
            await ExchangeTestKit.BookMovesAsync(exchange, symbol);
            await Task.Delay(1000, TestContext.Current.CancellationToken);
            await exchange.DisconnectMarketDataAsync();
        }
        finally
        {
            Log.Logger = previous;
        }
        // (its updates failed the book's first-increment rule, each one restoring the book from a snapshot)
        Assert.DoesNotContain(logged.Messages, m => m.Contains("BinanceAlpha/BTC/USDT\" orderbook restore", StringComparison.Ordinal));
    }

    private sealed class Logged : ILogEventSink
    {
        public ConcurrentQueue<string> Messages { get; } = new();
        public void Emit(LogEvent logEvent) => Messages.Enqueue(logEvent.RenderMessage());
    }
}
