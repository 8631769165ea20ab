using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Mexc;

/// <summary>
/// Adds nothing to the base lifecycle; it exists so the exchange has its own lifecycle type.
/// </summary>
internal sealed class MexcLifecycle : BaseExchangeLifecycle
{
    internal MexcLifecycle(IExchange owner) : base(owner)
    {
    }
}
