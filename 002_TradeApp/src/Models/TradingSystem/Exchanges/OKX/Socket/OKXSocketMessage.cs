/*
 * Holds an event reply on the OKX socket. It carries the subscription argument it refers to, the
 * event name, and an optional message and code.
 */
using System.Runtime.Serialization;
using SpanJson;
using JSON = Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXSocketMessage
{
    [DataMember(Name = "arg")]
    public OKXSocketArgs? Args
    {
        get;
        set;
    }

    [JsonCustomSerializer(typeof(JSON.SpanStringPoolConverter))]
    [DataMember(Name = "event")]
    public string? Event
    {
        get;
        set;
    }

    [DataMember(Name = "msg")]
    public string? Message
    {
        get;
        set;
    }

    /// <summary>
    /// The code arrives as a string and is parsed into an int. It is null when the "code" key is
    /// absent.
    /// </summary>
    [DataMember(Name = "code")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableIntFromStringConverter))]
    public int? Code
    {
        get;
        set;
    }
}
