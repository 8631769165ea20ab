/*
 * Bybit's exchange lifecycle, inheriting everything from BaseExchangeLifecycle.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.Bybit;

internal sealed class BybitLifecycle(IExchange owner)
    : BaseExchangeLifecycle(owner);
