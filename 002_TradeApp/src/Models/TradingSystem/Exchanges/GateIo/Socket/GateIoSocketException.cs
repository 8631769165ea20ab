/*
 * Gate.io socket error, read from its numeric code and message fields.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;

internal sealed class GateIoSocketException
{
    [DataMember(Name = "code")]
    public int Code { get; set; }
    
    [DataMember(Name = "message")]
    public string Message { get; set; } = string.Empty;
}
