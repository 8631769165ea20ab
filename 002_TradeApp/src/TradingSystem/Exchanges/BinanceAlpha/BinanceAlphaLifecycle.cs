/*
 * Binds the shared exchange lifecycle behaviour to the given exchange and adds nothing.
 */
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.TradingSystem.Exchanges.BinanceAlpha;

internal sealed class BinanceAlphaLifecycle(IExchange owner) : BaseExchangeLifecycle(owner);
