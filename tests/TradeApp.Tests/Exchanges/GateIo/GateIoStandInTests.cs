using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.GateIo;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Tests.Exchanges.Binance;

namespace TradeApp.Tests.Exchanges.GateIo;

/// <summary>
/// The Gate.io connector as the program joins it, pointed by TRADEAPP_GATEIO_ENDPOINT at the stand-in
/// exchange's Gate.io dialect: its symbols and moving book, a key check, a spot cancel-all, and orders through the account.
/// </summary>
public sealed class GateIoStandInTests
{
    [AvaloniaFact]
    public async Task SymbolsAndBookLoad_KeyConnects_SpotCancelAllCancels_LimitOrderRestsAndIsCancelled_MarketOrderFillsIntoAPosition()
    {
        var (exchange, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.GateIo, (name, credential) => new GateIoUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, "wrong-secret"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTC_USDT");
        // Cancel-all on spot takes the open orders, not only the trigger orders.
        var spot = exchange.SymbolStorage.GetSymbols(SymbolType.Spot).Single(s => s.Name == "ETH_USDT");
        var resting = new Order(string.Empty, spot, OrderType.Limit, OrderSide.Buy, DateTime.UtcNow) { Price = spot.GetLongPrice(1_000m), Quantity = 0.01m, TimeInForce = TimeInForce.GTC };
        Order? Own() => connection.Account.GetOrders().FirstOrDefault(o => o.ClientID == resting.ClientID);
        await connection.GetUserConnection(SymbolType.Spot)!.PlaceNewOrderAsync(resting, "test");
        await ExchangeTestKit.WaitForAsync(() => Own()?.Status == OrderStatus.Open, "spot order not open");
        Assert.True(await connection.GetUserConnection(SymbolType.Spot)!.CancelAllOrdersAsync(spot, "test"));
        await ExchangeTestKit.WaitForAsync(() => Own() is null or { Status: OrderStatus.Cancelled }, "spot order left open");
        await ExchangeTestKit.BookMovesAndOrdersTradeAsync(exchange, connection, connection.GetUserConnection(SymbolType.Future)!, symbol);
    }

    /// <summary>
    /// A connection whose pings have failed shows Reconnecting; once they answer again it reloads the account and shows
    /// Connected again, on futures as on spot.
    /// </summary>
    [AvaloniaFact]
    public async Task RottenConnection_IsConnectedAgain_OnceItsPingsAnswer()
    {
        var (_, connection) = await ExchangeTestKit.ConnectStandInAsync(ExchangeType.GateIo, (name, credential) => new GateIoUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, credential),
            new ExchangeCredential(StandInExchange.ApiKey, "wrong-secret"), new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey));
        foreach (var type in new[] { SymbolType.Spot, SymbolType.Future })
        {
            var account = connection.GetUserConnection(type)!;
            ((IRestProvider)account).IsRotten = true;
            Assert.Equal(ConnectionStatus.Reconnecting, account.Status);
            ((IRestProvider)account).IsRotten = false;
            await ExchangeTestKit.WaitForAsync(() => account.Status == ConnectionStatus.Connected, $"{type} left {account.Status}");
        }
    }

    /// <summary>The DOM's stop on a position (a futures price order that closes it), told on futures.autoorders.</summary>
    [AvaloniaFact]
    public Task PositionStop_RestsIsListedFiresAndIsCancelled() => ExchangeTestKit.PositionStopRestsIsListedFiresAndIsCancelledAsync(ExchangeType.GateIo,
        name => new GateIoUserConnectionSettings(Guid.NewGuid(), name, 0, default, false, true, new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)), "BTC_USDT");
}
