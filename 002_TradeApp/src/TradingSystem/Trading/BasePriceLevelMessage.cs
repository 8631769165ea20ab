/*
 * Base record for price-level messages carrying a symbol and an action type; the protected copy
 * constructor, used by record cloning and with-expressions, copies both.
 */
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal abstract record BasePriceLevelMessage
{
    protected BasePriceLevelMessage(BasePriceLevelMessage original)
    {
        Symbol = original.Symbol;
        ActionType = original.ActionType;
    }

    protected BasePriceLevelMessage()
    {
    }

    public Symbol Symbol { get; init; }

    public PriceLevelActionType ActionType { get; init; }
}
