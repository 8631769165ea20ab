/*
 * Contract for a price level on a chart. It is identified by a Guid and tied to a symbol,
 * exchange, symbol type, timeframe and time point. It also carries price and style settings.
 */
using System;
using Avalonia.Media;
using TradeApp.Core.Enums;
using Braroro.Enums;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Core.Interfaces;

internal interface IPriceLevel
{
	Guid ID { get; set; }
	string SymbolName { get; set; }
	ExchangeType ExchangeType { get; set; }
	SymbolType SymbolType { get; set; }
	KlineIntervalType TimeFrame { get; set; }
	long TimePoint { get; set; }

	PriceLevelType Type { get; set; }
	DateTime Timestamp { get; set; }
	PriceLevelSourceType Source { get; set; }
	decimal Price { get; set; }
	long PriceLong { get; set; }
	Color Color { get; set; }
	Color VisibleColor { get; }
	int Thick { get; set; }
	bool IsRepeatable { get; set; }
	DashStyle DashStyle { get; set; }
	bool IsActivated { get; set; }
	byte TickSize { get; }
}
