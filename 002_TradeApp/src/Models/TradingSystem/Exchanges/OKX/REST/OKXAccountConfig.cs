/*
 * Holds the account "level" string from an OKX account configuration reply. It defaults to empty
 * rather than null.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.REST;

internal sealed class OKXAccountConfig
{
    [DataMember(Name = "level")]
    public string Level
    {
        get;
        set;
    } = string.Empty;
}
