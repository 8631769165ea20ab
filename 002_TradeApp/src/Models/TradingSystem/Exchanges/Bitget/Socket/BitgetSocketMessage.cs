/*
 * Base socket message holding the "action" string, read through the pooled string converter, and
 * the "arg" parameters; the generic subclass adds the payload.
 */
#nullable enable
#pragma warning disable format

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

internal record BitgetSocketMessage
{
    /// <summary>
    /// Used by the derived copy constructor before it assigns Data.
    /// </summary>
    protected BitgetSocketMessage(BitgetSocketMessage original)
    {
        this.Action = original.Action;
        this.Args = original.Args;
    }

    public BitgetSocketMessage() { }

    /// <summary>
    /// Socket message action.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "action")]
    public string Action { get; set; }

    /// <summary>
    /// Socket message params.
    /// </summary>
    [DataMember(Name = "arg")]
    public BitgetSocketArgs? Args { get; set; }
}
