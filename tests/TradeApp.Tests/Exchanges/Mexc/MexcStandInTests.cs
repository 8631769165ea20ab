using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Mexc;

/// <summary>
/// The MEXC connector as the program joins it, pointed by TRADEAPP_MEXC_ENDPOINT at the stand-in
/// exchange's MEXC dialect: its spot and futures symbols, the spot book moving over protobuf pushes,
/// a key check (a wrong key refused), and spot orders through its account connection.
/// </summary>
public sealed class MexcStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoTheBalance()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Mexc];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        var wrong = exchange.AddUserConnection(new MexcUserConnectionSettings(Guid.NewGuid(), "wrong", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, new string('c', 64))));
        Assert.False(await wrong.ConnectAsync());

        var connection = exchange.AddUserConnection(new MexcUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Future), s => s.Name == "ETH_USDT");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "BTCUSDT");
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady, "no book");
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, "book still");

        var account = connection.GetUserConnection(SymbolType.Spot)!;
        var resting = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(50_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC,
        };
        Order? Own(Order order) => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID);
        await account.PlaceNewOrderAsync(resting, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting)?.Status == OrderStatus.Open, "not open");
        await account.CancelOrderAsync(Own(resting)!, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting) is null or { Status: OrderStatus.Cancelled }, "not cancelled");

        var market = new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m };
        await account.PlaceNewOrderAsync(market, "test");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("BTC", AssetType.Spot)?.TotalBalance == 1.02m, "no bought balance");
    }
}
