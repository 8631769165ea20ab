/*
 * Hyperliquid exchange lifecycle that adds nothing of its own and relies wholly on its base class.
 */
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

internal sealed class HyperliquidLifecycle : BaseExchangeLifecycle
{
	internal HyperliquidLifecycle(IExchange owner)
		: base(owner)
	{
	}
}
