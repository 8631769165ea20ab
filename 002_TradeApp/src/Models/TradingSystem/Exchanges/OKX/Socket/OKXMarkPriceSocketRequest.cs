/*
 * Socket request carrying an operation name and an array of channel arguments. RequestStr
 * serializes the record itself to UTF-16 JSON with SpanJson, and members marked IgnoreDataMember
 * stay out of that text.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed record OKXMarkPriceSocketRequest : ISocketRequest
{
    public OKXMarkPriceSocketRequest(string op, OKXMarkPriceSocketArgs[] args)
    {
        Op = op;
        Args = args;
    }

    [DataMember(Name = "op")]
    public string Op { get; private set; } = string.Empty;

    [DataMember(Name = "args")]
    public OKXMarkPriceSocketArgs[] Args { get; init; }

    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate { get; }

    [IgnoreDataMember]
    public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
