using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;

/// <summary>
/// One entry of /derivatives/api/v3/history; time and size may be missing.
/// </summary>
internal sealed record KrakenFuturesTrade
{
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// size may be missing, so Quantity is nullable, while Price has no such allowance.
    /// </summary>
    [DataMember(Name = "size")]
    public decimal? Quantity { get; set; }

    /// <summary>
    /// A missing time stays null.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromStringConverter))]
    [DataMember(Name = "time")]
    public DateTime? Timestamp { get; set; }

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenOrderSide>))]
    [DataMember(Name = "side")]
    public KrakenOrderSide Side { get; set; }
}
