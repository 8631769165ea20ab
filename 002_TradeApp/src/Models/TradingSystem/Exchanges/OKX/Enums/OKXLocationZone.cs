namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

/// <summary>
/// The zero value is Worldwide.
/// </summary>
internal enum OKXLocationZone
{
    Worldwide,
    EEA
}
