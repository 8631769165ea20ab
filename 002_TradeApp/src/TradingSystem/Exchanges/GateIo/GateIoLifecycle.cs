/*
 * Gate.io lifecycle that adds nothing to the base exchange lifecycle.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.GateIo;

internal sealed class GateIoLifecycle : BaseExchangeLifecycle
{
    internal GateIoLifecycle(IExchange owner) : base(owner)
    {
    }
}
