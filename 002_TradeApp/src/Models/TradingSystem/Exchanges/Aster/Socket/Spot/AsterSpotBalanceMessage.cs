/*
 * Describes one spot balance update from the socket stream, binding the short JSON keys "a" and
 * "d" to Asset and Delta through DataMember names, each read by its attached custom converter.
 */
using System.Runtime.Serialization;

using SpanJson;
using System.Text.Json;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;

internal sealed record AsterSpotBalanceMessage : AsterSocketMessage
{
    [DataMember(Name = "a")][JsonCustomSerializer(typeof(SpanStringPoolConverter))] public string Asset { get; set; } = string.Empty;

    [DataMember(Name = "d")][JsonCustomSerializer(typeof(SpanDecimalConverter))] public decimal Delta { get; set;}
}
