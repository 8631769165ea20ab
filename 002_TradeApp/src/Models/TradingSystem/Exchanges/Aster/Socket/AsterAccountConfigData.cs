/*
 * Maps the short JSON keys of an Aster account-configuration payload to a symbol and an optional
 * leverage.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;

internal sealed record AsterAccountConfigData
{
    public AsterAccountConfigData()
    {
        Symbol = string.Empty;
    }

    /// <summary>
    /// SYMBOL
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "s")]
    public string Symbol { get; set; }

    /// <summary>
    /// LEVERAGE
    /// </summary>
    [DataMember(Name = "l")]
    public int? Leverage { get; set; }
}
