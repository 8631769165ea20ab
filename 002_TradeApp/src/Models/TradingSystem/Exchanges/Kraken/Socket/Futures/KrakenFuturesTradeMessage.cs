using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;

/// <summary>
/// One trade of the futures "trade" feed; time is in Unix milliseconds.
/// </summary>
internal sealed record KrakenFuturesTradeMessage
{
    [DataMember(Name = "product_id")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenOrderSide>))]
    [DataMember(Name = "side")]
    public KrakenOrderSide Side { get; set; }

    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// time is read as a number of Unix milliseconds.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    [DataMember(Name = "time")]
    public DateTime Timestamp { get; set; }
}
