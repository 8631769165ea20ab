#region Using Directives

using System.Runtime.Serialization;

using SpanJson;
using Braroro.JSON;

using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Trade data from OKX REST API
/// </summary>
internal sealed class OKXTrade
{
    /// <summary>
    /// Instrument ID (symbol name)
    /// </summary>
    [DataMember(Name = "instId")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Trade price
    /// </summary>
    [DataMember(Name = "px")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    /// <summary>
    /// Trade size
    /// </summary>
    [DataMember(Name = "sz")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Trade side
    /// </summary>
    [DataMember(Name = "side")]
    public OKXTradeSide Side { get; set; }

    /// <summary>
    /// Trade timestamp
    /// </summary>
    [DataMember(Name = "ts")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Timestamp { get; set; }
}
