using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;
/// <summary>
/// Exchange account for Bybit
/// </summary>
internal sealed class BybitExchangeAccount : ExchangeAccount
{
    /// <summary>
    /// Exchange account, for the specific exchange
    /// </summary>
    /// <param name="owner">User connection, which is owner of this account</param>
    public BybitExchangeAccount(IExchangeUserConnection owner) : base(owner) { }

    /// <summary>
    /// Null means this account supplies no default leverage.
    /// </summary>
    public override decimal? DefaultCurrentLeverage => null;
    /// <summary>
    /// Has UNIFIED balance for this account
    /// </summary>
    public override bool HasUnifiedAccountBalance
    {
        get
        {
            // Bybit accounts always report a unified balance, independent of AccountType.
            return true;
        }
    }

    /// <summary>
    /// Account type of user
    /// </summary>
    public BybitExchangeAccountType AccountType { get; set; }
}
