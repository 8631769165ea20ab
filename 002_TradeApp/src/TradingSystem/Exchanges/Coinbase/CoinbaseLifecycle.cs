/*
 * Coinbase exchange lifecycle; all behavior comes from the base lifecycle class.
 */
namespace TradeApp.TradingSystem.Exchanges.Coinbase;

using Core;
using Interfaces;

internal sealed class CoinbaseLifecycle : BaseExchangeLifecycle
{
    internal CoinbaseLifecycle(IExchange owner) : base(owner)
    {
    }
}
