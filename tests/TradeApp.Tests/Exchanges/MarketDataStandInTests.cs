using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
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

    private static async Task BooksMoveAsync(ExchangeType type, params (SymbolType Type, string Name)[] symbols)
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[type];
        exchange.MarketDataProvider.IsUserEnabled = true;
        try
        {
            Assert.True(await exchange.ConnectMarketDataAsync(null!).WaitAsync(TimeSpan.FromSeconds(20)));
            foreach (var (symbolType, name) in symbols)
            {
                var symbol = exchange.SymbolStorage.GetSymbols(symbolType).Single(s => s.Name == name);
                Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
                await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady, $"no {name} book");
                var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
                Assert.True(bid < ask);
                await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, $"{name} book still");
            }
        }
        finally
        {
            // Disconnected again, as the other stand-in tests expect the shared cores.
            await exchange.DisconnectMarketDataAsync();
            exchange.MarketDataProvider.IsUserEnabled = false;
        }
    }
}
