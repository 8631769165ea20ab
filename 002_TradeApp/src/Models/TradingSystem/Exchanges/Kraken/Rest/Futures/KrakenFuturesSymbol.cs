using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

/// <summary>
/// One instrument of /derivatives/api/v3/instruments.
/// </summary>
internal sealed record KrakenFuturesSymbol
{
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenFuturesSymbolType>))]
    [DataMember(Name = "type")]
    public KrakenFuturesSymbolType Type { get; set; }

    [DataMember(Name = "base")]
    public string BaseAsset { get; set; } = string.Empty;

    [DataMember(Name = "quote")]
    public string QuoteAsset { get; set; } = string.Empty;

    /// <summary>
    /// tradeable and isExpired are nullable, and a missing flag stays null, which is not the same
    /// as false.
    /// </summary>
    [DataMember(Name = "tradeable")]
    public bool? Tradeable { get; set; }

    [DataMember(Name = "isExpired")]
    public bool? IsExpired { get; set; }

    /// <summary>
    /// The tick size, contract size and precision may be absent; null means absent, not 0.
    /// </summary>
    [DataMember(Name = "tickSize")]
    public decimal? TickSize { get; set; }

    [DataMember(Name = "contractSize")]
    public decimal? ContractSize { get; set; }

    [DataMember(Name = "contractValueTradePrecision")]
    public decimal? ContractValueTradePrecision { get; set; }

    /// <summary>
    /// The dates arrive as strings, and a missing date stays null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "openingDate")]
    public DateTime? OpeningDate { get; set; }

    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "lastTradingTime")]
    public DateTime? LastTradingTime { get; set; }
}
