#region Using Directives

using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Instrument from OKX REST API (public/instruments), read by OKXSymbolMapper
/// </summary>
internal sealed class OKXInstrument
{
    [DataMember(Name = "instType")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXInstrumentType>))]
    public OKXInstrumentType InstrumentType { get; set; }

    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "baseCcy")]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quoteCcy")]
    public string QuoteAsset { get; set; } = string.Empty;

    [DataMember(Name = "settleCcy")]
    public string SettlementAsset { get; set; } = string.Empty;

    [DataMember(Name = "ctValCcy")]
    public string ContractValueAsset { get; set; } = string.Empty;

    /// <summary>
    /// ContractValue is counted in ContractValueAsset; a ctVal of 0.01 with a ctValCcy of BTC makes
    /// one contract worth 0.01 BTC.
    /// </summary>
    [DataMember(Name = "ctVal")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal ContractValue { get; set; }

    /// <summary>
    /// ctType may be absent, and the nullable converter then leaves null.
    /// </summary>
    [DataMember(Name = "ctType")]
    [JsonCustomSerializer(typeof(SpanNullableEnumFromStringConverter<OKXContractType?>))]
    public OKXContractType? ContractType { get; set; }

    [DataMember(Name = "lotSz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LotSize { get; set; }

    [DataMember(Name = "tickSz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal TickSize { get; set; }

    [DataMember(Name = "minSz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal MinimumOrderSize { get; set; }

    /// <summary>
    /// lever is read from a string into a nullable int, and an absent value stays null.
    /// </summary>
    [DataMember(Name = "lever")]
    [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
    public int? Leverage { get; set; }

    [DataMember(Name = "state")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<OKXInstrumentState>))]
    public OKXInstrumentState State { get; set; }

    /// <summary>
    /// listTime and expTime arrive as strings and stay null when absent.
    /// </summary>
    [DataMember(Name = "listTime")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    public DateTime? ListingTime { get; set; }

    [DataMember(Name = "expTime")]
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    public DateTime? ExpiredTime { get; set; }
}
