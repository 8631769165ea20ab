/*
 * Wraps a data push from the OKX socket, keeping the subscription argument and action string next
 * to a payload of the type given as T.
 */
using System.Runtime.Serialization;
using SpanJson;
using JSON = Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXSocketUpdate<T>
{
    [DataMember(Name = "arg")]
    public OKXSocketArgs? Arg
    {
        get;
        set;
    }

    [DataMember(Name = "action")]
    [JsonCustomSerializer(typeof(JSON.SpanStringPoolConverter))]
    public string Action
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// Data is nullable, so a push without a "data" key leaves it at default.
    /// </summary>
    [DataMember(Name = "data")]
    public T? Data
    {
        get;
        set;
    }
}
