/*
 * Extends the base socket message with a typed payload read from the "data" JSON field.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;

internal sealed record KucoinSocketMessage<T> : KucoinSocketMessage {
    [DataMember(Name = "data")]
    public T Data { get; set; } = default!;
}
