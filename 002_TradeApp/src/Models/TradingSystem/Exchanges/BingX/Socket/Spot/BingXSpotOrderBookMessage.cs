using System.Collections.Generic;
using System.Runtime.Serialization;
using TradeApp.Core;
using TradeApp.Models.TradingSystem.Exchanges.BingX.Enums;
using TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket.Spot;

/// <summary>
/// Apply by Action: a snapshot replaces the whole book, an update changes it incrementally, and
/// LastUpdateID orders successive messages.
/// </summary>
internal sealed record BingXSpotOrderBookMessage
{
    /// <summary> Update type: snapshot or rollback or update </summary>
    [DataMember(Name = "action"), SpanJson.JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BingXOrderBookUpdateType>))]
    public BingXOrderBookUpdateType Action { get; set; }

    /// <summary> Bid book </summary>
    [DataMember(Name = "bids"), SpanJson.JsonCustomSerializer(typeof(BingXSpotOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Bids { get; set; }

    /// <summary> Ask book </summary>
    [DataMember(Name = "asks"), SpanJson.JsonCustomSerializer(typeof(BingXSpotOrderBookEntryArrayFormatter))]
    public List<RawDecimalOrderBookEntry> Asks { get; set; }

    /// <summary> Local incremental update ID </summary>
    [DataMember(Name = "lastUpdateId")]
    public long LastUpdateID { get; set; }

    /// <summary> Timestamp of market depth </summary>
    [DataMember(Name = "time")]
    public long? Timestamp { get; set; }
}
