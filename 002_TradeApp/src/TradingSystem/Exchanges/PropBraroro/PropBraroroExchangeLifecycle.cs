/*
 * Exchange lifecycle adding nothing beyond BaseExchangeLifecycle; owner passes straight through.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.PropBraroro;

internal sealed class PropBraroroExchangeLifecycle(IExchange owner) : BaseExchangeLifecycle(owner)
{
}
