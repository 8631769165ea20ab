namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

/// <summary>
/// Product type: linear：正向合约 inverse：反向合约
/// </summary>
internal enum OKXContractType
{
    /// <summary>
    /// The zero value is linear.
    /// </summary>
    linear,
    inverse
}
