using Braroro;

using TradeApp.TradingSystem.Exchanges.Bybit.JsonFormatters;
using SpanJson;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;

/// <summary>
/// Bybit Orderbook entry
/// </summary>
/// <param name="Price">Price</param>
/// <param name="Quantity">Quantity</param>
/// <returns><see cref="BybitOrderbookEntry"/></returns>
[JsonCustomSerializer(typeof(BybitOrderbookEntryFormatter))]
internal readonly record struct BybitOrderbookEntry(RawDecimal Price, RawDecimal Quantity);
