/*
 * Holds one OKX algo order as the REST API returns it. Most fields arrive as JSON strings, and
 * custom converters turn them into dates, longs, decimals and enums. Identifiers and prices are
 * nullable, because a given algo order type fills only some of them. The order can carry an
 * exchange-assigned AlgoId and OrderId, plus client-chosen ClientOrderId and AlgoClientOrderId.
 */
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using JSON = Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal class OKXAlgoOrder
{
    [DataMember(Name = "cTime")]
    [JsonCustomSerializer(typeof(JSON.SpanDateTimeFromStringConverter))]
    public DateTime CreateTime
    {
        get;
        set;
    }

    /// <summary>
    /// TriggerTime is nullable while CreateTime is not, so an order that has not fired keeps null
    /// here.
    /// </summary>
    [DataMember(Name = "triggerTime")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableDateTimeFromStringConverter))]
    public DateTime? TriggerTime
    {
        get;
        set;
    }

    [DataMember(Name = "algoId")]
    public string? AlgoId
    {
        get;
        set;
    }

    /// <summary>
    /// OrderId is read from a string into a long. It stays null when "ordId" is absent, unlike
    /// AlgoId, which is kept as raw text.
    /// </summary>
    [DataMember(Name = "ordId")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableLongFromStringConverter))]
    public long? OrderId
    {
        get;
        set;
    }

    [DataMember(Name = "clOrdId")]
    public string? ClientOrderId
    {
        get;
        set;
    }

    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(JSON.SpanStringPoolConverter))]
    public string Symbol
    {
        get;
        set;
    } = string.Empty;

    [DataMember(Name = "instType")]
    [JsonCustomSerializer(typeof(JSON.SpanEnumFromStringConverter<OKXInstrumentType>))]
    public OKXInstrumentType InstrumentType
    {
        get;
        set;
    }

    /// <summary>
    /// OrderSide has no custom converter, unlike the other enums here. It therefore goes through
    /// the serializer's default enum handling for "side".
    /// </summary>
    [DataMember(Name = "side")]
    public OKXOrderSide OrderSide
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanEnumFromStringConverter<OKXAlgoOrderType>))]
    [DataMember(Name = "ordType")]
    public OKXAlgoOrderType OrderType
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "sz")]
    public decimal? Quantity
    {
        get;
        set;
    }

    /// <summary>
    /// ActualOrderQuantity is kept apart from Quantity, which holds the size sent in "sz".
    /// </summary>
    [DataMember(Name = "actualSz")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    public decimal? ActualOrderQuantity
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "ordPx")]
    public decimal? OrderPrice
    {
        get;
        set;
    }

    /// <summary>
    /// SLOrderPrice and StopLossTriggerPrice are separate fields: one holds the stop-loss order
    /// price and the other the price that triggers it.
    /// </summary>
    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "slOrdPx")]
    public decimal? SLOrderPrice
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "slTriggerPx")]
    public decimal? StopLossTriggerPrice
    {
        get;
        set;
    }

    [DataMember(Name = "tpTriggerPx")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    public decimal? TakeProfitTriggerPrice
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanEnumFromStringConverter<OKXAlgoOrderState>))]
    [DataMember(Name = "state")]
    public OKXAlgoOrderState OrderState
    {
        get;
        set;
    }

    [DataMember(Name = "algoClOrdId")]
    public string? AlgoClientOrderId
    {
        get;
        set;
    }
}
