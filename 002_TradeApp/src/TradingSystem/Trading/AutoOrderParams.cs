/*
 * Holds the settings for an automatic stop-loss or take-profit order. The offset mode starts as
 * Percent. A money offset can be turned into a whole number of ticks for a given position.
 */
using TradeApp.Models.Configuration;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal sealed class AutoOrderParams
{
    public AutoOrderParams(Symbol symbol)
    {
        OffsetMode = AutoTakeStopMode.Percent;
        Symbol = symbol;
    }

    public decimal Offset {
        get;
        set;
    }

    public OrderType OrderType {
        get;
        set;
    }

    public long? EntryPrice {
        get;
        set;
    }

    public AutoTakeStopMode OffsetMode {
        get;
        set;
    }

    public Guid ExchangeConnectionID {
        get;
        set;
    }

    public Symbol Symbol { get; init; }

    internal void ConvertMoneyOffsetToTicks(Position position)
    {
        if (OffsetMode != AutoTakeStopMode.Money) {
            return;
        }

        var baseQty = Symbol.GetRealQuantity(Math.Abs(position.Quantity));
        // With no position size or no tick size, the offset is zeroed and the mode is set to
        // ticks, which also avoids dividing by zero.
        if (baseQty <= decimal.Zero || Symbol.TickSize <= decimal.Zero) {
            Offset = decimal.Zero;
            OffsetMode = AutoTakeStopMode.Ticks;
            return;
        }

        // Money divided by position size gives the price move per unit, and dividing by tick size
        // rounds that up to ticks; e.g. 10 over 2 units gives 5, which with tick 0.5 gives 10
        // ticks.
        var movePerTick = Offset / baseQty;
        Offset = Math.Ceiling(movePerTick / Symbol.TickSize);
        OffsetMode = AutoTakeStopMode.Ticks;
    }
}
