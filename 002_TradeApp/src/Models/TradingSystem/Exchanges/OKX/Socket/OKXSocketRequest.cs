/*
 * Builds an outgoing OKX socket request from an operation name and optional argument entries. Its
 * JSON text is produced on demand by serializing the whole record.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed record OKXSocketRequest : ISocketRequest
{
    public OKXSocketRequest(string? op, OKXSocketArgs[]? args)
    {
        // The null-forgiving operator lets a null op through, so Op can be null despite its
        // non-nullable type.
        Op = op!;
        Args = args;
    }

    [DataMember(Name = "op")]
    public string Op
    {
        get;
        private set;
    } = string.Empty;

    [DataMember(Name = "args")]
    public OKXSocketArgs[]? Args { get; init; }

    [IgnoreDataMember]
    public Func<ISocketRequest, string>? Authenticate { get; }

    [IgnoreDataMember]
    public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
