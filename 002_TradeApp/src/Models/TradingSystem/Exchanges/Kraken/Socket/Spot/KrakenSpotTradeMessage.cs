using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

/// <summary>
/// One trade of the spot "trade" channel.
/// </summary>
internal sealed record KrakenSpotTradeMessage
{
    /// <summary>
    /// The spot channel names the field "symbol", where the futures feed uses product_id.
    /// </summary>
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KrakenOrderSide>))]
    [DataMember(Name = "side")]
    public KrakenOrderSide Side { get; set; }

    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    [DataMember(Name = "qty")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Here timestamp is a string, unlike the numeric time of the futures feed, so a different
    /// converter is used.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "timestamp")]
    public DateTime Timestamp { get; set; }
}
