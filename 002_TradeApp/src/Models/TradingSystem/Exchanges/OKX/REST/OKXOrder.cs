/*
 * Holds one order as the OKX REST API returns it, read by SpanJson. Each property is bound to its
 * JSON key through DataMember. The custom converters turn string-encoded times, ids, numbers and
 * enums into typed values. Properties with no converter attribute (side, category, clOrdId,
 * source, algoClOrdId) use SpanJson's default handling.
 */
using SpanJson;
using System.Runtime.Serialization;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using Braroro.JSON;
namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal class OKXOrder
{
    /// <summary>
    /// cTime and uTime come through a converter that builds a DateTime from the string value in the
    /// payload.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "cTime")]
    public DateTime CreateTime { get; set; }


    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "uTime")]
    public DateTime UpdateTime { get; set; }


    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "instId")]
    public string Symbol { get; set; } = string.Empty;


    /// <summary>
    /// ordId and algoId are numeric strings in JSON, and this converter reads them as long? values.
    /// If the key is missing, the property keeps its default of null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "ordId")]
    public long? OrderId { get; set; }
    [JsonCustomSerializer(typeof(SpanNullableLongFromStringConverter))]
    [DataMember(Name = "algoId")]
    public long? AlgoOrderId { get; set; }
    [DataMember(Name = "clOrdId")]
    public string? ClientOrderId { get; set; }


    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXInstrumentType>))]
    [DataMember(Name = "instType")]
    public OKXInstrumentType InstrumentType { get; set; }


    [DataMember(Name = "ordType")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXOrderType>))]
    public OKXOrderType OrderType { get; set; }
    /// <summary>
    /// Unlike the other enum properties, side has no string-enum converter, so SpanJson's built-in
    /// enum handling decides how it is read.
    /// </summary>
    [DataMember(Name = "side")]
    public OKXOrderSide OrderSide { get; set; }
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXOrderState>))]
    [DataMember(Name = "state")]
    public OKXOrderState OrderState { get; set; }

    /// <summary>
    /// Prices and sizes are all nullable decimals read through the same converter, so a field the
    /// response leaves out stays null rather than becoming 0.
    /// </summary>
    [DataMember(Name = "px")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Price { get; set; }
    [DataMember(Name = "sz")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? Quantity { get; set; }


    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "fillPx")]
    public decimal? FillPrice { get; set; }
    [DataMember(Name = "fillSz")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? QuantityFilled { get; set; }


    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "accFillSz")]
    public decimal? AccumulatedQuantityFilled { get; set; }


    [DataMember(Name = "tpTriggerPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? TakeProfitTriggerPrice { get; set; }


    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "slTriggerPx")]
    public decimal? StopLossTriggerPrice { get; set; }
    /// <summary>
    /// Source starts as an empty string, so it is not null even when the response leaves it out.
    /// </summary>
    [DataMember(Name = "source")]
    public string Source { get; set; } = string.Empty;
    [DataMember(Name = "algoClOrdId")]
    public string? AlgoClientOrderId { get; set; }
    /// <summary>
    /// category is a nullable enum with default serialization, so it is null when the key is
    /// missing.
    /// </summary>
    [DataMember(Name = "category")]
    public OKXCategoryType? CategoryType { get; set; }
}
