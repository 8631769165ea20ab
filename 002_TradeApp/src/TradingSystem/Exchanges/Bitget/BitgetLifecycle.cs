/*
 * Bitget lifecycle handling, inherited unchanged from BaseExchangeLifecycle for the given owner.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Bitget
{
    internal sealed class BitgetLifecycle(IExchange owner) : BaseExchangeLifecycle(owner);
}
