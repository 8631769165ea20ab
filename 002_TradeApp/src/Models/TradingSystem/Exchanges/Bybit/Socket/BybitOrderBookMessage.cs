using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

/// <summary>
/// Order book update as received from the socket; property names map to the short JSON keys.
/// </summary>
internal sealed record BybitOrderBookMessage
{
    /// <summary>
    /// Symbol name
    /// </summary>
    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Bids. For snapshot stream, the element is sorted by price in descending order
    /// </summary>
    [DataMember(Name = "b")]
    public BybitOrderbookEntry[] Bids { get; set; }

    /// <summary>
    /// Asks. For snapshot stream, the element is sorted by price in ascending order
    /// </summary>
    [DataMember(Name = "a")]
    public BybitOrderbookEntry[] Asks { get; set; }

    /// <summary>
    /// Update ID. Is a sequence. Occasionally, you'll receive "u"=1, which is a snapshot data due to the restart of the service. So please overwrite your local orderbook.
    /// </summary>
    [DataMember(Name = "u")]
    public int UpdateId { get; set; }

    /// <summary>
    /// Cross sequence.
    /// </summary>
    [DataMember(Name = "seq")]
    public long SequenceId { get; set; }

    /// <summary>
    /// Defaults keep Symbol and both sides non-null when a message omits those keys.
    /// </summary>
    public BybitOrderBookMessage()
    {
        Symbol = string.Empty;
        Bids = [];
        Asks = [];
    }
}
