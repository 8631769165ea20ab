/*
 * Reads only the millisecond time from a message's "time_ms" field.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket
{
    sealed record GateIoTimestampSocketMessage
    {
        [DataMember(Name = "time_ms")]
        public long Timestamp { get; set; }
    }
}
