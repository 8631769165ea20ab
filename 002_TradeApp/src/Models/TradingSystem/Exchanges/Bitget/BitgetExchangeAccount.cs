/*
 * Bitget account built on the shared exchange account; it reports no default current leverage,
 * returning null.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget
{
    internal sealed class BitgetExchangeAccount : ExchangeAccount
    {
        public BitgetExchangeAccount(IExchangeUserConnection owner)
            : base(owner)
        {
        }

        public override decimal? DefaultCurrentLeverage => null;
    }
}
