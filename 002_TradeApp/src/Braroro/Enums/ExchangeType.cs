/*
 * Supported exchanges and their link variants, each with an explicit numeric value. The plain
 * exchanges use even numbers, and the Braroro variants take odd ones (1, 3, 9).
 */
using System.ComponentModel;

namespace Braroro.Enums;

public enum ExchangeType{
	[Description("Binance")]
	Binance = 0,
	[Description("Braroro | Binance Link")]
	BinanceBraroro = 1,
	[Description("Bybit")]
	Bybit = 2,
	[Description("Braroro | Bybit")]
	BybitBraroro = 3,
	[Description("OKX")]
	OKX = 4,
	/// <summary>
	/// The member name GateIo differs from its Description text, Gate.
	/// </summary>
	[Description("Gate")]
	GateIo = 6,
	[Description("Bitget")]
	Bitget = 8,
	[Description("Braroro | Bitget")]
	BitgetBraroro = 9,
	[Description("Mexc")]
	Mexc = 10,
	[Description("Hyperliquid")]
	Hyperliquid = 12,
	[Description("Kucoin")]
	Kucoin = 14,
	[Description("UpBit")]
	UpBit = 16,
	[Description("Aster")]
	Aster = 18,
	[Description("BingX")]
	BingX = 20,
	[Description("BinanceAlpha")]
	BinanceAlpha = 22,
	[Description("Coinbase")]
	Coinbase = 24,
	[Description("Prop")]
	Prop = 26,
	/// <summary>
	/// Values are set explicitly, so changing one changes which member any stored number maps to.
	/// </summary>
	[Description("Kraken")]
	Kraken = 28
}
