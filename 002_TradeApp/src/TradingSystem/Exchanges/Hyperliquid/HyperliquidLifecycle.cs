using TradeApp.Core.TradingSystem.Domain;
using TradeApp.Core.TradingSystem.Exchanges;
using TradeApp.Interfaces.Factory.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Exchanges.Hyperliquid.V1.Private.Rest;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Plugins.ServerRender;
using TradeApp.TradingSystem.PluginsApi.RestClientApi;
using TradeApp.TradingSystem.PluginsApi.ServerClientApi;
using TradeApp.TradingSystem.PluginsApi.UpdateClientApi;

namespace TradeApp.TradingSystem.Exchanges.Hyperliquid;

/// <summary>
/// Exchange-specific lifecycle hook. It adds nothing to the base lifecycle, so all lifecycle
/// behaviour comes from BaseExchangeLifecycle for the given owner.
/// </summary>
internal sealed class HyperliquidLifecycle : BaseExchangeLifecycle
{
	internal HyperliquidLifecycle(IExchange owner)
		: base(owner)
	{
	}
}
