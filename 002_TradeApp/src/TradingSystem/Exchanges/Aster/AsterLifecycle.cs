/*
 * Aster exchange lifecycle that adds nothing to the base lifecycle behaviour.
 */
using TradeApp.Models.Exceptions;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Aster
{
	internal sealed class AsterLifecycle(IExchange owner) : BaseExchangeLifecycle(owner)
	{
	}
}
