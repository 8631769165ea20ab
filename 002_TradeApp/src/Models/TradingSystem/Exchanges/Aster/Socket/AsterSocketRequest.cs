/*
 * Models one outgoing socket request as a method name, an optional params array and an integer id,
 * written to JSON under the names method, params and id and turned into text through RequestStr.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterSocketRequest : ISocketRequest
{
    [DataMember(Name = "method")]
    public string Method { get; set; } = string.Empty;

    [DataMember(Name = "params")] 
    public object[]? Parameters { get; set; }

    [DataMember(Name = "id")]
    public int RequestId { get; set; }

    [IgnoreDataMember]
    public Func<ISocketRequest, string>? Authenticate { get; }

    /// <summary>
    /// For <b>deserialization only</b>
    /// </summary>
    public AsterSocketRequest()
    {
    }

    /// <summary>
    /// Builds a new UTF-16 JSON string through SpanJson on every read, and IgnoreDataMember keeps
    /// this property out of that output.
    /// </summary>
    [IgnoreDataMember]
    public string RequestStr => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);

    public AsterSocketRequest(string method, object[] parameters, int requestId)
    {
        this.Method = method;
        this.Parameters = parameters;
        this.RequestId = requestId;
    }

}
