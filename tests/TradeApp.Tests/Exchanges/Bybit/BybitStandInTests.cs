using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Exchanges.Bybit;

/// <summary>
/// The Bybit connector as the program joins it, pointed by TRADEAPP_BYBIT_ENDPOINT at the stand-in
/// exchange's Bybit dialect: its symbols and moving book, a key check, and orders through the account.
/// </summary>
public sealed class BybitStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Bybit];
        exchange.IsConnectSpot = exchange.IsConnectFutures = exchange.MarketDataProvider.IsUserEnabled = true;
        var wrong = exchange.AddUserConnection(new BybitUserConnectionSettings(Guid.NewGuid(), "wrong", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, "wrong-secret")));
        Assert.False(await wrong.ConnectAsync());

        var connection = exchange.AddUserConnection(new BybitUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        // Spot connects after futures, on the private socket futures opened.
        await ExchangeTestKit.WaitForAsync(() => connection.Status == ExchangeStatus.Connected, "spot not connected");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Spot), s => s.Name == "ETHUSDT");
        Assert.True(await symbol.CombinedSubscribeAsync(new SubscriptionParams(SubscriptionType.OrderBook | SubscriptionType.Trades, exchange.MarketDataProvider.GetDomDepthInfo(symbol)!)));
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.IsReady, "no book");
        var (bid, ask) = (symbol.OrderBook.BestBid, symbol.OrderBook.BestAsk);
        Assert.True(bid < ask);
        await ExchangeTestKit.WaitForAsync(() => symbol.OrderBook.BestBid != bid || symbol.OrderBook.BestAsk != ask, "book still");

        var futures = connection.GetUserConnection(SymbolType.Future)!;
        var resting = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(50_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC,
        };
        Order? Own(Order order) => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID);
        await futures.PlaceNewOrderAsync(resting, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting)?.Status == OrderStatus.Open, "not open");
        await futures.CancelOrderAsync(Own(resting)!, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting) is null or { Status: OrderStatus.Cancelled }, "not cancelled");

        await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m }, "test");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == symbol.GetLongQuantity(0.02m), "no position");
        // Disconnected again, so the connector tests' symbols (ExchangeTestKit.AddSymbol) are not taken for listings.
        await exchange.MarketDataProvider.DisconnectAsync();
    }
}
