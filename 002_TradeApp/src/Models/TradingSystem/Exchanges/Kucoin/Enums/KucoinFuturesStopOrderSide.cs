namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// futures stopOrderType
/// </summary>
internal enum KucoinFuturesStopOrderSide
{
    /// <summary>
    /// triggers when the price reaches or goes below the stop Price (Buy order) or trail price
    /// </summary>
    up,

    /// <summary>
    /// triggers when the price reaches or goes above the stop Price (Sell order) or trail price
    /// </summary>
    down
}
