/*
 * Maps one GateIo spot trading pair from JSON onto a record with settable properties. Each
 * DataMember name gives the JSON key, and JsonCustomSerializer picks the converter that reads that
 * key's string, decimal, nullable, timestamp or enum value.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

#nullable enable

/// <summary>
/// Спотовый торговый символ GateIo.
/// </summary>
internal sealed record GateIoSpotSymbol
{
    /// <summary>
    /// The JSON key "id" fills Name, and the strings start as empty, so a key the reader never sets
    /// leaves "" rather than null.
    /// </summary>
    [DataMember(Name = "id"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Name { get; set; } = string.Empty;

    [DataMember(Name = "base"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quote"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string QuoteAsset { get; set; } = string.Empty;

    [DataMember(Name = "min_base_amount"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MinBaseQuantity { get; set; }

    [DataMember(Name = "min_quote_amount"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MinQuoteQuantity { get; set; }

    /// <summary>
    /// Unlike the two minimums, the maximum is nullable, so a missing limit stays null and is not
    /// read as 0.
    /// </summary>
    [DataMember(Name = "max_base_amount"), JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? MaxBaseQuantity { get; set; }

    /// <summary>
    /// Both precisions are plain ints read without a custom converter.
    /// </summary>
    [DataMember(Name = "amount_precision")]
    public int QuantityPrecision { get; set; }

    [DataMember(Name = "precision")]
    public int PricePrecision { get; set; }

    /// <summary>
    /// The JSON value is a number that the converter turns into a nullable DateTime.
    /// </summary>
    [DataMember(Name = "sell_start"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? SellTime { get; set; }

    [DataMember(Name = "buy_start"), JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? BuyTime { get; set; }

    /// <summary>
    /// The status arrives as text and is matched to GateIoTradeStatusType by the string-based enum
    /// converter.
    /// </summary>
    [DataMember(Name = "trade_status"), JsonCustomSerializer(typeof(SpanEnumFromStringConverter<GateIoTradeStatusType>))]
    public GateIoTradeStatusType TradeStatus { get; set; }
}
