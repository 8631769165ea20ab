namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// The zero value is loss.
/// </summary>
internal enum KucoinSpotStopOrderSide
{

    // `loss stop triggers when he market price
    // rises to a specified price(buy order) or falls to a specified price(sell order)
    loss,

    // `entryStop triggers when the market price
    // falls to its stop price(buy order) or rises (sell order).
    entry
}

/// <summary>
/// Unknown is the zero value; the members use upper-case names.
/// </summary>
internal enum KucoinStopOrderStatus
{
    Unknown,

    /// <summary>
    /// spot and margin
    /// </summary>
    NEW,

    /// <summary>
    /// This spelling is upper case, while the execution-type enum has both cases.
    /// </summary>
    TRIGGERED
}
