#region Using Directives

using SpanJson;
using Braroro.JSON;

using System.Runtime.Serialization;

#endregion

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

/// <summary>
/// Server time data from OKX REST API
/// </summary>
internal sealed class OKXServerTime
{
    /// <summary>
    /// Time
    /// </summary>
    [DataMember(Name = "ts")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    public DateTime Time { get; set; }
}
