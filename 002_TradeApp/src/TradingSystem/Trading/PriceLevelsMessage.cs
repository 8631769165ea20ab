/*
 * Record carrying a batch of price levels for one action and symbol, built from a single level or
 * any sequence.
 */
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal sealed record PriceLevelsMessage : BasePriceLevelMessage
{
    public PriceLevelsMessage(
        PriceLevelActionType actionType,
        Symbol symbol,
        IPriceLevel level)
    {
        ActionType = actionType;
        Symbol = symbol;
        // Wraps the single level in a one-element list.
        Levels = new List<IPriceLevel> { level };
    }

    public PriceLevelsMessage(
    PriceLevelActionType actionType,
    Symbol symbol,
    IEnumerable<IPriceLevel> levels)
    {
        ActionType = actionType;
        Symbol = symbol;
        // Copies the sequence into a new list, so later changes to the source leave the message
        // unchanged.
        Levels = new List<IPriceLevel>(levels);
    }

    public List<IPriceLevel> Levels { get; init; }

    public bool IsShadowRemove { get; set; }
}
