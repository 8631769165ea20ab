using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;

/// <summary>
/// Binance Futures symbol information model
/// </summary>
internal sealed record BinanceFuturesSymbol
{
    /// <summary>
    /// Current trading status
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSymbolStatus>))]
    [DataMember(Name = "status")]
    public required BinanceSymbolStatus Status { get; set; }

    /// <summary>
    /// Symbol listing timestamp
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "onboardDate")]
    public DateTime? ListingTime { get; set; }

    /// <summary>
    /// Base asset symbol
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "baseAsset")]
    public required string BaseAsset { get; set; } = string.Empty;

    /// <summary>
    /// Quote asset symbol
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "quoteAsset")]
    public required string QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// Supported order types
    /// </summary>
    [DataMember(Name = "orderTypes")]
    public required BinanceFuturesOrderType[] OrderTypes { get; set; } = [];

    /// <summary>
    /// Symbol name
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public required string Name { get; set; } = string.Empty;

    /// <summary>
    /// Supported time in force options
    /// </summary>
    [DataMember(Name = "timeInForce")]
    public required BinanceTimeInForce[] TimeInForce { get; set; } = [];

    /// <summary>
    /// Symbol trading filters
    /// </summary>
    [DataMember(Name = "filters")]
    public required BinanceFilterModel[] Filters { get; set; } = [];

    /// <summary>
    /// Contract type
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<BinanceContractType?>))]
    [DataMember(Name = "contractType")]
    public BinanceContractType? ContractType { get; set; }
}
