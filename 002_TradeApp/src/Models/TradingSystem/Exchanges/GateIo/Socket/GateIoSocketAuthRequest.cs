/*
 * Gate.io socket request carrying an auth block. Its constructor hands the authenticate callback,
 * channel, event and payload to the base request.
 */
using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket;

internal sealed class GateIoSocketAuthRequest : GateIoSocketRequest
{
    [DataMember(Name = "auth")] 
    public GateIoSocketAuthInfo Auth { get; set; } = null!;

    public GateIoSocketAuthRequest()
    {
    }
    
    public GateIoSocketAuthRequest(Func<ISocketRequest, string> authenticate, string channel, string @event, string[] payload)
    : base(authenticate, channel, @event, payload)
    {
    }
}   
