/*
 * Outgoing socket request serialized to JSON with "op" and "args" keys; RequestStr produces the
 * text, and Authenticate is carried alongside but kept out of the JSON.
 */
using System.Collections.Generic;
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using System.Runtime.Serialization;

internal sealed class BitgetSocketRequest : ISocketRequest
{
    /// <summary>
    /// Socket request action.
    /// </summary>
    [DataMember(Name = "op")]
    public string Op
    {
        get => field;
        set => field = value;
    } = string.Empty;

    /// <summary>
    /// Socket request params.
    /// </summary>
    [DataMember(Name = "args")]
    public List<Dictionary<string, string>> Args
    {
        // Null when the parameterless constructor is used, until assigned.
        get => field;
        set => field = value;
    }

    [IgnoreDataMember]
    public Func<ISocketRequest, string>? Authenticate
    {
        get => field;
        set => field = value;
    }

    /// <summary>
    /// Serializes anew on every read, so later changes to Op or Args show up in the next string.
    /// </summary>
    [IgnoreDataMember]
    public string RequestStr => SpanJson.JsonSerializer.Generic.Utf16.Serialize(this);

    public BitgetSocketRequest() { }

    /// <param name="op">Socket request action.</param>
    /// <param name="payload">Payload.</param>
    public BitgetSocketRequest(
        string op,
        List<Dictionary<string, string>> payload)
    {
        this.Op = op;
        this.Args = payload;
    }
}
