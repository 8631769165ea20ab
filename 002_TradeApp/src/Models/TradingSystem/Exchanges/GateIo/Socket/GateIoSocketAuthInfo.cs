/*
 * Serialisable auth block of a Gate.io socket request, holding the method, key and signature,
 * named method, KEY and SIGN.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;

internal sealed class GateIoSocketAuthInfo
{
    [DataMember(Name = "method")] 
    public string Method { get; set; } = string.Empty;
    [DataMember(Name = "KEY")] 
    public string Key { get; set; } = string.Empty;
    [DataMember(Name = "SIGN")] 
    public string Sign { get; set; } = string.Empty;
}
