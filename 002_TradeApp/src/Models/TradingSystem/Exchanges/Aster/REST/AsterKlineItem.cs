/*
 * Immutable value holding one kline's open and close times, prices, trade count and volume.
 */
using SpanJson;
using SpanJson.Serialization;
using Braroro.JSON;
using Braroro.Options;

#pragma warning disable CS8618

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

/// <summary>
/// JSON for this type goes through the named formatter type rather than default member-name
/// mapping.
/// </summary>
[JsonType(Formatter = typeof(KlineItemsArrayToNamedPropertiesFormatter<AsterKlineItem>))]
public readonly record struct AsterKlineItem(
    long OpenTime,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    long CloseTime,
    int NumberOfTrades,
    decimal Volume
);
