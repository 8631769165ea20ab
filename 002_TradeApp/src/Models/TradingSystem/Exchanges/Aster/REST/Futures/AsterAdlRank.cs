/*
 * Deserialized form of one symbol's ADL entry: the symbol string, plus per-side quantiles read
 * from the adlQuantile key into AsterAdlRankValues.
 */
using System.Runtime.Serialization;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal sealed record AsterAdlRank : IEquatable<AsterAdlRank>
{
    [DataMember(Name = "symbol"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; }

    [DataMember(Name = "adlQuantile")]
    public AsterAdlRankValues AdlRank { get; set; }

    public AsterAdlRank()
    {
        Symbol = string.Empty;
        AdlRank = new AsterAdlRankValues();
    }

    /// <summary>
    /// Called by with expressions, and the copy shares the same AsterAdlRankValues instance, so
    /// setting a quantile on one record changes the other too.
    /// </summary>
    private AsterAdlRank(AsterAdlRank original)
    {
        Symbol = original.Symbol;
        AdlRank = original.AdlRank;
    }
}
