using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Kraken;

/// <summary>
///     Manages the lifecycle of Kraken Spot components.
/// </summary>
internal sealed class KrakenLifecycle(IExchange owner) : BaseExchangeLifecycle(owner);
