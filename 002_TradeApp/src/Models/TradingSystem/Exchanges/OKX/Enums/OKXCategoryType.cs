namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

/// <summary>
/// Type of live trading events:
/// normal：正常交易
/// twap：TWAP子订单
/// adl：ADL交易
/// full_liquidation：强平
/// partial_liquidation：强平减仓
/// delivery：交割
/// ddh：对冲减仓
/// </summary>
internal enum OKXCategoryType
{
    /// <summary>
    /// The zero value is normal.
    /// </summary>
    normal,
    twap,
    adl,
    full_liquidation,
    partial_liquidation,
    delivery,
    ddh
}
