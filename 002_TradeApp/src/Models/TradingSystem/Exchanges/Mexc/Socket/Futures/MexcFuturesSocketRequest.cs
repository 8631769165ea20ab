/*
 * Describes a futures socket request as a method name plus a string-keyed param map. RequestStr
 * turns it into JSON with SpanJson and leaves out the Authenticate delegate and RequestStr itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;

internal sealed class MexcFuturesSocketRequest : ISocketRequest
{
    private string method;
    private Dictionary<string, string> args;
    private Func<ISocketRequest, string> authenticate;

    /// <summary>
    /// Leaves Args null until it is assigned.
    /// </summary>
    public MexcFuturesSocketRequest()
    {
        method = string.Empty;
    }

    public MexcFuturesSocketRequest(string method, Dictionary<string, string> payload)
    {
        this.method = string.Empty;
        Method = method;
        Args = payload;
    }

    [DataMember(Name = "method")]
    public string Method
    {
        get => method;
        set => method = value;
    }

    [DataMember(Name = "param")]
    public Dictionary<string, string> Args
    {
        get => args;
        set => args = value;
    }

    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate
    {
        get => authenticate;
        set => authenticate = value;
    }

    [IgnoreDataMember]
    public string RequestStr => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);
}
