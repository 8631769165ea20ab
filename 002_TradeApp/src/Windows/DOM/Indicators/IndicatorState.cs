/*
 * Bit flags for indicator state. Each member is a distinct power of two, so members combine with
 * OR.
 */
using System;
using Braroro.Enums;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Models.TradingSystem;
using TradeApp.Models;

namespace TradeApp.Windows.DOM.Indicators;

[Flags]
internal enum IndicatorState{
	None = 0,
	SlTp = 1,
	Stop = 2,
	Close = 4,
	AltClose = 8,
	Trigger = 16
}
