using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;

/// <summary>
/// One level change of the futures "book" feed; a zero quantity removes the level, timestamp is
/// in Unix milliseconds.
/// </summary>
internal sealed record KrakenFuturesOrderBookUpdateMessage
{
    [DataMember(Name = "product_id")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenOrderSide>))]
    [DataMember(Name = "side")]
    public KrakenOrderSide Side { get; set; }

    [DataMember(Name = "seq")]
    public long Sequence { get; set; }

    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    public decimal Quantity { get; set; }

    [DataMember(Name = "timestamp")]
    public long Timestamp { get; set; }
}
