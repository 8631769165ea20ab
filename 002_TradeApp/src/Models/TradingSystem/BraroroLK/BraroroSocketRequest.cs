/*
 * Holds an outgoing socket request as a type string plus a key/value payload. RequestStr turns the
 * request into UTF-16 JSON with SpanJson, and Authenticate is left out of that JSON.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.ViewModels;

namespace TradeApp.Models.TradingSystem.BraroroLK;

internal sealed class BraroroSocketRequest : ISocketRequest
{
    public BraroroSocketRequest()
    {
        Type = string.Empty;
    }

    public BraroroSocketRequest(string type, Dictionary<string, object?> payload)
    {
        Type = string.Empty;
        Type = type;
        Data = payload;
    }

    [DataMember(Name = "type")]
    public string Type { get; set; }

    [DataMember(Name = "data")]
    public Dictionary<string, object?> Data { get; set; }

    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate { get; set; }

    /// <summary>
    /// Serialization runs on every read, so the next read reflects any later change to Type or
    /// Data.
    /// </summary>
    [IgnoreDataMember]
    public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
