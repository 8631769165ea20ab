/*
 * Wraps the snapshot payload found under the message's data key.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Spot;

internal sealed record KucoinSpotSymbolSnapshotMessage
{
    [DataMember(Name = "data")] public KucoinSpotSymbolSnapshotInfo Data { get; set; }
}
