namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Enums;

/// <summary>
/// The zero value is Enabled, so an unset status reads as Enabled.
/// </summary>
internal enum MexcContractStatus
{
    /// <summary>
    /// Enabled
    /// </summary>
    Enabled,
    /// <summary>
    /// Delivering
    /// </summary>
    Delivering,
    /// <summary>
    /// Completed
    /// </summary>
    Completed,
    /// <summary>
    /// Offline 
    /// </summary>
    Offline,
    /// <summary>
    /// Paused
    /// </summary>
    Paused,
}
