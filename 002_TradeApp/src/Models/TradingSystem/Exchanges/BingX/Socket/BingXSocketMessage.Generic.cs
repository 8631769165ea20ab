using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;

/// <summary>
/// T is the push payload type; for subscribe or unsubscribe replies Data may stay at its default.
/// </summary>
internal sealed record BingXSocketMessage<T> : BingXSocketMessage
{
    /// <summary> Push content. Subscribe/unsubscribe response may be null </summary>
    [DataMember(Name = "data")]
    public T Data { get; set; }
}
