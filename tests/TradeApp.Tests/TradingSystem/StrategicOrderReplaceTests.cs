using Avalonia.Headless.XUnit;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem.Exchanges.PropBraroro.Trading;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.TradingSystem;

// Moving a stop loss replaces it: the old order is cancelled and the new one waits for that
// cancel; moving it again before the cancel is confirmed chains the newest behind it. A confirmed
// cancel places the newest order of the chain; a refused one drops it.
public class StrategicOrderReplaceTests
{
    private static Order StopLoss(string id, Symbol symbol, long stop) =>
        new(id, symbol, OrderType.StopLoss, OrderSide.Sell, DateTime.Now) { StopPrice = stop, Quantity = 1 };

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReplacingTwiceBeforeTheCancel_TheConfirmationDecidesForTheNewest(bool cancelConfirmed)
    {
        TestModeSetup.StartUserServices();
        var symbol = new PropBraroroSymbol(7, 3, "SBER", "Sberbank", "", "RUB", "TQBR", SymbolType.Stock, 0.01m, 0.1m, 10m, 1, true);
        using var main = new StrategicOrderHandler();
        var handler = new PropBraroroStrategicOrderHandler(main);
        Order old = StopLoss("sl-1", symbol, 100), moved = StopLoss("sl-2", symbol, 99), movedAgain = StopLoss("sl-3", symbol, 98);
        main.AddStrategicOrder(old);

        handler.ReplaceOrder(moved, old);
        handler.ReplaceOrder(movedAgain, moved);
        Assert.Null(main.GetStrategicOrderByID("sl-1"));
        Assert.Null(main.GetStrategicOrderByID("sl-2"));

        handler.OnOrderCanceled(new OutputCancelOrder { CancelOrder = old, IsSuccess = cancelConfirmed });

        Assert.Equal(cancelConfirmed ? movedAgain : null, main.GetStrategicOrderByID("sl-3"));
    }
}
