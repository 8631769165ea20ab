using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.TradingSystem;

// A trigger order waits in the terminal: it is open until a trade of its symbol reaches its stop
// price (at or below it for a sell trigger), then it leaves the trigger book and its exchange
// order goes to the trading system.
public class TriggerOrderHandlerTests : IDisposable
{
    // The symbols here belong to no exchange, so the placement notice the trading system raises for
    // a placed trigger order (it reads the symbol's exchange order book) is off in these tests.
    private readonly bool _placementNotice = ProgramCore.ConfigManager.Notifications.IsOrderPlacementNotificationEnabled;

    public TriggerOrderHandlerTests() => ProgramCore.ConfigManager.Notifications.IsOrderPlacementNotificationEnabled = false;

    public void Dispose() => ProgramCore.ConfigManager.Notifications.IsOrderPlacementNotificationEnabled = _placementNotice;

    [AvaloniaFact]
    public async Task SellTrigger_FiresOnATradeAtItsStopPrice_ALowerOneWaits()
    {
        TestModeSetup.StartUserServices();
        var symbol = new PropBraroroSymbol(7, 3, "SBER", "Sberbank", "", "RUB", "TQBR", SymbolType.Stock, 0.01m, 0.1m, 10m, 1, true);
        var order = new Order("trigger-1", symbol, OrderType.TriggerMarket, OrderSide.Sell, DateTime.Now) { TriggerSide = OrderSide.Sell, StopPrice = 100, Quantity = 1 };
        var lower = new Order("trigger-2", symbol, OrderType.TriggerMarket, OrderSide.Sell, DateTime.Now) { TriggerSide = OrderSide.Sell, StopPrice = 99, Quantity = 1 };
        using var handler = new TriggerOrderHandler();

        handler.Messages.Writer.TryWrite(new BusMessage(handler, new InputPlaceOrder(order)));
        handler.Messages.Writer.TryWrite(new BusMessage(handler, new InputPlaceOrder(lower)));
        await WaitUntil(() => lower.Status == OrderStatus.Open);
        Assert.Same(order, handler.GetTriggerOrderByID("trigger-1"));

        // One trade at 100: the trigger at 100 fires, the one at 99 still waits.
        handler.TickMessages.Writer.TryWrite(new Tick(symbol, 100, 1, DateTime.UtcNow, OrderSide.Sell));
        await WaitUntil(() => handler.GetTriggerOrderByID("trigger-1") is null);
        Assert.Equal(OrderStatus.Cancelled, order.Status);
        Assert.Same(lower, handler.GetTriggerOrderByID("trigger-2"));
    }

    private sealed class CancelAllButton : IBusSender;

    // Cancel all (header, DOM, orders table): the trading system passes it on to the trigger
    // orders too, so a waiting trigger order is cancelled with the exchange orders.
    [AvaloniaFact]
    public async Task CancelAll_ThroughTheTradingSystem_CancelsWaitingTriggerOrders()
    {
        TestModeSetup.StartUserServices();
        var symbol = new PropBraroroSymbol(8, 3, "GAZP", "Gazprom", "", "RUB", "TQBR", SymbolType.Stock, 0.01m, 0.1m, 10m, 1, true);
        var order = new Order("trigger-all", symbol, OrderType.TriggerMarket, OrderSide.Buy, DateTime.Now) { TriggerSide = OrderSide.Buy, StopPrice = 200, Quantity = 1 };
        // A trading system of its own, as TradingCore creates it: the shared one holds other tests' orders.
        var tradingSystem = new TradeApp.TradingSystem.Trading.TradingSystem();
        var button = new CancelAllButton();

        ProgramCore.BusService.SendMessage(button, tradingSystem, new InputPlaceOrder(order));
        await WaitUntil(() => tradingSystem.TriggerOrderHandler.GetTriggerOrderByID("trigger-all") is not null);

        ProgramCore.BusService.SendMessage(button, tradingSystem, new InputCancelAllOrders());
        await WaitUntil(() => tradingSystem.TriggerOrderHandler.GetTriggerOrderByID("trigger-all") is null);
        Assert.Equal(OrderStatus.Cancelled, order.Status);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var wait = 0; !condition() && wait < 1500; wait++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}
