/*
 * Holds one futures contract description read from JSON by SpanJson. Each DataMember name binds a
 * wire key to a differently named property. Custom converters turn strings into pooled text or an
 * enum, and turn numbers into optional dates.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed record KucoinContract
{
    /// <summary>
    /// The note's 8 hours holds only if this value counts milliseconds: 8 × 3,600,000 = 28,800,000.
    /// </summary>
    internal const long DefaultFundingInterval = 28_800_000; // 8 hours

    /// <summary>
    /// String properties start as string.Empty, so a key missing from the payload leaves an empty
    /// string rather than null.
    /// </summary>
    [DataMember(Name = "baseCurrency")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "isInverse")]
    public bool IsInverse { get; set; }

    [DataMember(Name = "lotSize")]
    public decimal LotSize { get; set; }

    [DataMember(Name = "maxOrderQty")]
    public decimal MaxOrderQuantity { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "quoteCurrency")]
    public string QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// The wire value arrives as text and is mapped to KucoinContractStatus by the enum converter.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinContractStatus>))]
    [DataMember(Name = "status")]
    public KucoinContractStatus Status { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    /// <summary>
    /// The nullable type means a missing key leaves null instead of DateTime.MinValue.
    /// </summary>
    [DataMember(Name = "firstOpenDate")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    public DateTime? FirstOpenDate { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "expireDate")]
    public DateTime? ExpireDate { get; set; }

    [DataMember(Name = "multiplier")]
    public decimal Multiplier { get; set; }

    /// <summary>
    /// Stays null when the key is absent, and nothing in this record substitutes
    /// DefaultFundingInterval.
    /// </summary>
    [DataMember(Name = "fundingRateGranularity")]
    public long? FundingInterval { get; set; }

    [DataMember(Name = "k")]
    public decimal? KCoef { get; set; }
}
