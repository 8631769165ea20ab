/*
 * Ties the shared exchange lifecycle to BingX, passing the owning exchange to the base and adding
 * nothing else.
 */
using TradeApp.TradingSystem.Exchanges.BingX.Trading;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.BingX;

internal sealed class BingXLifecycle : BaseExchangeLifecycle
{
    internal BingXLifecycle(IExchange owner) : base(owner)
    {
    }
}
