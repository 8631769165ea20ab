/*
 * Adapts the generic exchange account to OKX and fixes two of its account properties.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.OKX;

internal sealed class OKXExchangeAccount(IExchangeUserConnection owner) : ExchangeAccount(owner)
{
    /// <summary>
    /// Gives null, so this account supplies no default leverage value.
    /// </summary>
    public override decimal? DefaultCurrentLeverage => null;

    public override bool HasUnifiedAccountBalance => true;
}
