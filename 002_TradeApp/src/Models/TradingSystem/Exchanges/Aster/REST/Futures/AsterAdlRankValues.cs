/*
 * Holds ADL quantiles under the LONG, SHORT, BOTH and HEDGE keys as nullable bytes, so an unset
 * side reads as null, not zero.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;

internal sealed record AsterAdlRankValues : IEquatable<AsterAdlRankValues>
{
    [DataMember(Name = "LONG")]
    public byte? Long { get; set; }

    [DataMember(Name = "SHORT")]
    public byte? Short { get; set; }

    [DataMember(Name = "BOTH")]
    public byte? Both { get; set; }

    [DataMember(Name = "HEDGE")]
    public byte? Hedge { get; set; }

    public AsterAdlRankValues() { }

    /// <summary>
    /// Called by with expressions; it copies each of the four quantiles, so the two instances share
    /// no state.
    /// </summary>
    private AsterAdlRankValues(AsterAdlRankValues original)
    {
        Long = original.Long;
        Short = original.Short;
        Both = original.Both;
        Hedge = original.Hedge;
    }
}
