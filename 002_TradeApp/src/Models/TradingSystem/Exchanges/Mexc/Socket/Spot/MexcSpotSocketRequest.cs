/*
 * Describes a spot socket request as a method name plus a positional params list, serialized to
 * JSON by RequestStr. Unlike the futures request, the arguments are a string list under "params"
 * rather than a map.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Spot;

internal sealed class MexcSpotSocketRequest : ISocketRequest
{
    private string _method;
    private List<string> _params;
    private Func<ISocketRequest, string> _authenticate;

    public MexcSpotSocketRequest()
    {
        _method = string.Empty;
    }

    /// <summary>
    /// Stores the given list reference, so later changes to that list show up in RequestStr.
    /// </summary>
    public MexcSpotSocketRequest(string method, List<string> payload)
    {
        _method = string.Empty;
        Method = method;
        Args = payload;
    }

    [DataMember(Name = "method")]
    public string Method
    {
        get => _method;
        set => _method = value;
    }

    [DataMember(Name = "params")]
    public List<string> Args
    {
        get => _params;
        set => _params = value;
    }

    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate
    {
        get => _authenticate;
        set => _authenticate = value;
    }

    [IgnoreDataMember]
    public string RequestStr => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);
}
