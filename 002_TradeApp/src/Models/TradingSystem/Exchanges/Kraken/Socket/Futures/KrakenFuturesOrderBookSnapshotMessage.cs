using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;

/// <summary>
/// The futures "book_snapshot" feed: whole book levels with the sequence number the updates
/// continue from.
/// </summary>
internal sealed record KrakenFuturesOrderBookSnapshotMessage
{
    [DataMember(Name = "product_id")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "seq")]
    public long Sequence { get; set; }

    [DataMember(Name = "timestamp")]
    public long Timestamp { get; set; }

    [DataMember(Name = "bids")]
    public KrakenSpotOrderBookUpdateEntry[] Bids { get; set; } = [];

    [DataMember(Name = "asks")]
    public KrakenSpotOrderBookUpdateEntry[] Asks { get; set; } = [];
}
