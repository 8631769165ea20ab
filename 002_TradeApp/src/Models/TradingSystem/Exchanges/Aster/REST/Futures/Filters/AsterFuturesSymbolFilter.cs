/*
 * Empty base record that the futures filter records derive from.
 */
using Braroro.Utils;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters;

internal record AsterFuturesSymbolFilter;
