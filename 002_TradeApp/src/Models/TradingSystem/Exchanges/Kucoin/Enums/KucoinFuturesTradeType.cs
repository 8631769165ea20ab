namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// Unknown is the zero value.
/// </summary>
internal enum KucoinFuturesTradeType
{
    Unknown,

    trade,

    /// <summary>
    /// trade 强制平仓
    /// </summary>
    liquid,

    /// <summary>
    /// trade 自动减仓交易
    /// </summary>
    adl
}
