using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// Aster Futures Commision Rate
/// <see href="https://developer.aster.com/docs/rest-api/account/#commission-rate-user_data"/>
/// </summary>
internal sealed partial class AsterFuturesCommissionRate
{
    /// <summary>
    /// Symbol
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonConverter(typeof(SpanStringPoolConverter))]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    /// <summary>
    /// Maker comission
    /// </summary>
    [DataMember(Name = "makerCommissionRate")]
    [JsonConverter(typeof(SpanDecimalConverter))]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal MakerComm { get; set; }

    /// <summary>
    /// Taker comission
    /// </summary>
    [DataMember(Name = "takerCommissionRate")]
    [JsonConverter(typeof(SpanDecimalConverter))]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public required decimal TakerCommission { get; set; }
}
