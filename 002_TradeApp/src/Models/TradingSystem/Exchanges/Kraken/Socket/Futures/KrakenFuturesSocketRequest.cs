using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Futures;

/// <summary>
/// Futures feed request: {"event":"subscribe","feed":"book","product_ids":["PF_XBTUSD"]}; the
/// heartbeat request has no product ids.
/// </summary>
internal sealed class KrakenFuturesSocketRequest : ISocketRequest
{
    /// <summary>
    /// The parameterless constructor serves the serializer.
    /// </summary>
    public KrakenFuturesSocketRequest()
    {
    }

    public KrakenFuturesSocketRequest(string @event, string feed, List<string>? productIds)
    {
        Event = @event;
        Feed = feed;
        ProductIds = productIds;
    }

    [DataMember(Name = "event")] public string Event { get; set; } = string.Empty;

    [DataMember(Name = "feed")] public string Feed { get; set; } = string.Empty;

    /// <summary>
    /// Null for the heartbeat request, which carries no product ids.
    /// </summary>
    [DataMember(Name = "product_ids")] public List<string>? ProductIds { get; set; }

    /// <summary>
    /// Left out of the JSON; null! means it must be set before use.
    /// </summary>
    [IgnoreDataMember] public Func<ISocketRequest, string?> Authenticate { get; set; } = null!;

    /// <summary>
    /// Serialized on each read, so a change to a property shows in the next request string.
    /// </summary>
    [IgnoreDataMember] public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
