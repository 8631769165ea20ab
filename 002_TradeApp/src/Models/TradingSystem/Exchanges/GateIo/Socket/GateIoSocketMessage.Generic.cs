/*
 * Adds a payload of type T to the socket message, mapped from the "result" field, and a timestamp
 * from "time_ms". Result stays null when the message has no result.
 */
using JetBrains.Annotations;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket
{
    sealed record GateIoSocketMessage<T> : GateIoSocketMessage
    {
        [CanBeNull, DataMember(Name = "result")]
        public T? Result { get; set; }

        [DataMember(Name = "time_ms")]
        public long Timestamp { get; set; }
    }
}
