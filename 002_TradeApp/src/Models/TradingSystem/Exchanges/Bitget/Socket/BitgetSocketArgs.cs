#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket;

using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

/// <summary>
/// The "arg" of a socket push or reply: which channel, product type and instrument it is about.
/// </summary>
internal sealed record BitgetSocketArgs
{
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "instType")]
    public string? InstrumentType { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "channel")]
    public string? Channel { get; set; }

    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "instId")]
    public string InstrumentId { get; set; } = string.Empty;
}
