/*
 * Immutable trade print: symbol, integer-unit price and quantity, time, and side.
 */
using System.Diagnostics.CodeAnalysis;

using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal readonly record struct Tick(Symbol Symbol, long Price, long Quantity, DateTime TradeTime, OrderSide OrderSide);
