/*
 * Holds one currency's entry in a balance reply, with its asset code and its available and frozen
 * amounts.
 */
using System.Runtime.Serialization;
using SpanJson;
using JSON = Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXAccountBalanceDetail
{
    [DataMember(Name = "ccy")]
    [JsonCustomSerializer(typeof(JSON.SpanStringPoolConverter))]
    public string Asset
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// The amount is nullable, so a missing "availBal" key leaves it null instead of zero.
    /// FrozenBalance below works the same way.
    /// </summary>
    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    [DataMember(Name = "availBal")]
    public decimal? AvailableBalance
    {
        get;
        set;
    }

    [DataMember(Name = "frozenBal")]
    [JsonCustomSerializer(typeof(JSON.SpanNullableDecimalConverter))]
    public decimal? FrozenBalance
    {
        get;
        set;
    }
}
