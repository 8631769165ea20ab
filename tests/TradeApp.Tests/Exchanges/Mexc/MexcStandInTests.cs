using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Mexc;
using TradeApp.Tests.Exchanges.Binance;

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
        // The first credential, with a made-up 64-character secret, is the one expected to be
        // refused; the second connects.
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.Mexc, (name, credential) => new MexcUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, new string('c', 64)), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        Assert.Contains(exchange.SymbolStorage.GetSymbols(SymbolType.Future), s => s.Name == "ETH_USDT");
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "BTCUSDT");
        await ExchangeTestKit.BookMovesAsync(exchange, symbol);

        var account = connection.GetUserConnection(SymbolType.Spot)!;
        var resting = new Order(string.Empty, symbol, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow)
        {
            Price = symbol.GetLongPrice(50_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC,
        };
        // Looks the order up in the account by client id, since its status arrives on the
        // account's copy rather than on the local object.
        Order? Own(Order order) => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == order.ClientID);
        await account.PlaceNewOrderAsync(resting, "test");
        await ExchangeTestKit.WaitForAsync(() => Own(resting)?.Status == OrderStatus.Open, "not open");
        await account.CancelOrderAsync(Own(resting)!, "test");
        // A cancelled order may leave the account's list or stay in it as cancelled; either
        // passes.
        await ExchangeTestKit.WaitForAsync(() => Own(resting) is null or { Status: OrderStatus.Cancelled }, "not cancelled");

        var market = new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.02m };
        await account.PlaceNewOrderAsync(market, "test");
        await ExchangeTestKit.WaitForAsync(() => connection.Account.GetAsset("BTC", AssetType.Spot)?.TotalBalance == 1.02m, "no bought balance");
    }
}
