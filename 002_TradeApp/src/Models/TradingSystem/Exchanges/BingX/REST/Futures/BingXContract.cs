using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Futures;

/// <summary>
/// One perpetual contract from /openApi/swap/v2/quote/contracts, read by BingXSymbolMapper.
/// </summary>
[DataContract]
internal sealed record BingXContract
{
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; init; } = string.Empty;

    [DataMember(Name = "asset")]
    public string Asset { get; init; } = string.Empty;

    [DataMember(Name = "currency")]
    public string Currency { get; init; } = string.Empty;

    [DataMember(Name = "quantityPrecision")]
    public int QuantityPrecision { get; init; }

    [DataMember(Name = "pricePrecision")]
    public int PricePrecision { get; init; }

    /// <summary>
    /// The JSON field "size" is mapped to ContractSize and read as a decimal.
    /// </summary>
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
    [DataMember(Name = "size")]
    public decimal ContractSize { get; init; }

    /// <summary>
    /// Status is kept as the raw integer code from the response.
    /// </summary>
    [DataMember(Name = "status")]
    public int Status { get; init; }

    /// <summary>
    /// launchTime arrives as a number and stays null when it is absent.
    /// </summary>
    [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "launchTime")]
    public DateTime? LaunchTime { get; init; }
}
