using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.BinanceAlpha;

/// <summary>
/// Binance Alpha's market data as the program joins it (switched on in the market-data filters, no
/// connection), pointed by TRADEAPP_BINANCEALPHA_ENDPOINT at the stand-in exchange's Alpha dialect:
/// its symbols (named by their tokens) and a moving book.
/// </summary>
public sealed class BinanceAlphaStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsLoadByTokenAndTheBookMoves()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.BinanceAlpha];
        exchange.IsConnectSpot = exchange.MarketDataProvider.IsUserEnabled = true;
        Assert.True(await exchange.ConnectMarketDataAsync(null!));

        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "BTCUSDT");
        Assert.Equal("BTC/USDT", symbol.Title);
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady, "no book");
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, "book still");
        await exchange.DisconnectMarketDataAsync();
    }
}
