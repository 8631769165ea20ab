namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

/// <summary>
/// Only Unknown has an explicit value; linear 1, inverse 2, spot 3 and option 4 follow by position.
/// </summary>
enum BybitCategory
{
    Unknown = 0,
    /// <summary>
    /// USDT and USDC contracts
    /// </summary>
    linear,
    /// <summary>
    /// Inverse contracts: The value of positions uses cryptoCurrency, while the position value uses USD
    /// </summary>
    inverse,
    /// <summary>
    /// Spot trading
    /// </summary>
    spot,
    /// <summary>
    /// Other
    /// </summary>
    option,
}
