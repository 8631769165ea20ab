/*
 * Record announcing one price-level action for a symbol, with ActionType and Symbol inherited from
 * BasePriceLevelMessage.
 */
using TradeApp.Core.Interfaces;
using TradeApp.Models.TradingSystem;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Trading;

internal sealed record PriceLevelMessage : BasePriceLevelMessage
{
    public PriceLevelMessage(
        PriceLevelActionType actionType,
        Symbol symbol,
        IPriceLevel level)
    {
        ActionType = actionType;
        Symbol = symbol;
        Level = level;
    }

    public IPriceLevel Level { get; init; }

    /// <summary>
    /// Both flags default to false and are set after construction.
    /// </summary>
    public bool IsLoading { get; set; }

    public bool IsSilentForUser { get; set; }
}
