/*
 * Holds the per-currency entries of an OKX account balance reply. Details starts as an empty
 * array, so it is not null when the "details" key is missing.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXAccountBalance
{
    [DataMember(Name = "details")]
    public OKXAccountBalanceDetail[] Details
    {
        get;
        set;
    } = [];
}
