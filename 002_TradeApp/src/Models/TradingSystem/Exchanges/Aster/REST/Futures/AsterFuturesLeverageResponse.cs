using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

/// <summary>
/// Aster Futures Leverage
/// <see href="https://developer.aster.com/docs/rest-api/account/#change-initial-leverage-trade"/>
/// </summary>
internal sealed record AsterFuturesLeverageResponse
{
    /// <summary>
    /// Symbol
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Leverage
    /// </summary>
    [DataMember(Name = "leverage")]
    public int Leverage { get; set; }

    /// <summary>
    /// Max Notional Value
    /// </summary>
    [DataMember(Name = "maxNotionalValue")]
    public string MaxNotionalValue { get; set; } = string.Empty;
}
