using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Binance;

/// <summary>
/// The Binance connector as the program joins it (TradingCore's exchange storage, the Binance
/// exchange, its market-data provider and user connection) against the stand-in exchange.
/// </summary>
public sealed class BinanceConnectorTests
{
    private static async Task WaitForAsync(Func<bool> condition, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [AvaloniaFact]
    public async Task SymbolsLoadAndTheOrderBookFillsAndMoves()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        TestContext.Current.SendDiagnosticMessage($"status {exchange.MarketDataProvider.Status} enabled {exchange.MarketDataProvider.IsEnabled} {exchange.SymbolStorage.GetSymbols(false).Length} {string.Join(",", exchange.SymbolStorage.GetSymbols(false).Select(s => s.Name + s.Type))}");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await WaitForAsync(() => symbol.OrderBook.IsReady);
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask);
    }
}
