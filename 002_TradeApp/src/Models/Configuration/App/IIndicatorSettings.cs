/*
 * Contract for indicator settings that can be cloned and that report their data subscriptions.
 */
using System.Collections.Generic;
using Braroro.Enums;
using TradeApp.Models.TradingSystem;

namespace TradeApp.Models.Configuration.App;

internal interface IIndicatorSettings
{
	bool OnlyLabel { get; }
	IIndicatorSettings Clone();

	/// <summary>
	/// For each symbol, returns an int for each kline interval; the symbol argument may be null.
	/// </summary>
	Dictionary<Symbol, Dictionary<KlineIntervalType, int>> GetSubscribes(Symbol? symbol, KlineIntervalType timeFrame);

	/// <summary>
	/// Returns one kline interval for each symbol in the open-interest subscriptions.
	/// </summary>
	Dictionary<Symbol, KlineIntervalType> GetOISubscribes(Symbol? symbol, KlineIntervalType timeFrame);
}
