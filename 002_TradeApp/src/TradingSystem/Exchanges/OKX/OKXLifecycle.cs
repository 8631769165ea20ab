/*
 * Binds the base exchange lifecycle to an OKX exchange owner.
 */
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.OKX;

internal sealed class OKXLifecycle(IExchange owner) : BaseExchangeLifecycle(owner)
{
	/// <summary>
	/// Each call builds new periodic socket subscription args from the text "ping" and the value 5.
	/// </summary>
	internal static PeriodicSocketSubscriptionArgs GetPeriodicPingArgs() => new ("ping", 5);
}
