/*
 * Base record for Aster socket messages; the e field is read as a string and converted into an
 * AsterSocketEventType value.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal record AsterSocketMessage
{
    public AsterSocketMessage()
    {
    }

    [DataMember(Name = "e")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<AsterSocketEventType>))]
    public AsterSocketEventType EventType { get; set; }
}
