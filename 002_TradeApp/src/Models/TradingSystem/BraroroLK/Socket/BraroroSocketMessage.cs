/*
 * Socket message envelopes: the base record carries only the type string, and the generic record
 * adds a data payload of type T.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Socket;

internal record BraroroSocketMessage
{
    [DataMember(Name = "type")] public string Type { get; set; } = string.Empty;
}

internal sealed record BraroroSocketMessage<T> : BraroroSocketMessage
{
    /// <summary>
    /// Nullable, since a message may carry no data.
    /// </summary>
    [DataMember(Name = "data")] public T? Data { get; set; }
}
