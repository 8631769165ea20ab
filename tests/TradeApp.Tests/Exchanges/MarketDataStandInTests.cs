using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges;

/// <summary>
/// The market data of the exchanges offered only in the market-data filters (BingX, UpBit, Coinbase,
/// Kraken), as the program connects it once ticked there, pointed by TRADEAPP_&lt;EXCHANGE&gt;_ENDPOINT
/// at the stand-in exchange's dialects: each market's symbols load and a DOM's book is ready and moves.
/// </summary>
public sealed class MarketDataStandInTests
{
    [AvaloniaFact]
    public Task BingX_SpotAndSwapBooksMove() => BooksMoveAsync(ExchangeType.BingX, (SymbolType.Spot, "BTC-USDT"), (SymbolType.Future, "ETH-USDT"));

    [AvaloniaFact]
    public Task UpBit_KrwBookMoves() => BooksMoveAsync(ExchangeType.UpBit, (SymbolType.Spot, "KRW-BTC"));

    [AvaloniaFact]
    public Task Coinbase_SpotBookMoves() => BooksMoveAsync(ExchangeType.Coinbase, (SymbolType.Spot, "ETH-USDT"));

    [AvaloniaFact]
    public Task Kraken_SpotAndFuturesBooksMove() => BooksMoveAsync(ExchangeType.Kraken, (SymbolType.Spot, "XBTUSDT"), (SymbolType.Future, "PF_ETHUSD"));

    /// <summary>BingX swap trades pushed on the socket take the side the exchange's trade history gives the same trades.</summary>
    [AvaloniaFact]
    public Task BingX_SwapSocketTrades_TakeTheirHistorysSide() => WithMarketDataAsync(ExchangeType.BingX, async exchange =>
    {
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC-USDT");
        var since = DateTime.UtcNow;
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        var live = new HashSet<Tick>();
        await ExchangeTestKit.WaitForAsync(() => symbol.LastTick is { } tick && tick.TradeTime > since && live.Add(tick) && live.Select(t => t.OrderSide).Distinct().Count() == 2, "no live trades of both sides");
        var history = (await symbol.Owner.RequestTicks(symbol, null))!;
        foreach (var tick in live)
            Assert.Contains(history, h => h.TradeTime == tick.TradeTime && h.Price == tick.Price && h.Quantity == tick.Quantity && h.OrderSide == tick.OrderSide);
    });

    private static Task BooksMoveAsync(ExchangeType type, params (SymbolType Type, string Name)[] symbols) => WithMarketDataAsync(type, async exchange =>
    {
        foreach (var (symbolType, name) in symbols)
        {
            var symbol = exchange.SymbolStorage.GetSymbols(symbolType).Single(s => s.Name == name);
            Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
            await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady, $"no {name} book");
            var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
            Assert.True(bid < ask);
            await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, $"{name} book still");
        }
    });

    private static async Task WithMarketDataAsync(ExchangeType type, Func<IExchange, Task> run)
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[type];
        exchange.MarketDataProvider.IsUserEnabled = true;
        try
        {
            Assert.True(await exchange.ConnectMarketDataAsync(null!).WaitAsync(TimeSpan.FromSeconds(20)));
            await run(exchange);
        }
        finally
        {
            // Disconnected again, as the other stand-in tests expect the shared cores.
            await exchange.DisconnectMarketDataAsync();
            exchange.MarketDataProvider.IsUserEnabled = false;
        }
    }
}
