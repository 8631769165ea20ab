/*
 * Extends the shared order book message with the "pu" key, mapped to LastInStreamUpdateId, so spot
 * order book updates carry this extra identifier.
 */
using System.Runtime.Serialization;

using SpanJson;
using System.Text.Json;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;

internal sealed record AsterSpotOrderBookMessage : AsterOrderBookMessage
{
    [DataMember(Name = "pu")] public long LastInStreamUpdateId { get; set; }
}
