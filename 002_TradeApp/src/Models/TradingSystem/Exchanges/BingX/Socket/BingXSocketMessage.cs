using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.Socket;

/// <summary>
/// Common envelope for every push and subscribe reply; the generic subtype adds the payload.
/// </summary>
internal record BingXSocketMessage
{
    /// <summary> Response code. 0 means successful </summary>
    [DataMember(Name = "code")]
    public int Code { get; set; }

    /// <summary> This tag identifies which response corresponds to which concrete Subscribe/Unsubscribe package sent previously. It returns the same value as the id sent in Subscribe/Unsubscribe packet </summary>
    [DataMember(Name = "dataType")]
    public string DataType { get; set; } = string.Empty;

    /// <summary> If true, subscribe/unsubscribe is successful, true; if false, indicates failure </summary>
    [DataMember(Name = "success")]
    public bool Success { get; set; }

    /// <summary> Trading pair </summary>
    [DataMember(Name = "s"), SpanJson.JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }
}
