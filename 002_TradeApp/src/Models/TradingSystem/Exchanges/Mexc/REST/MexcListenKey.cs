/*
 * Wraps the listenKey string from a JSON reply, which stays empty when the key is absent.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;

internal sealed record MexcListenKey
{

    [DataMember(Name = "listenKey")]
    public string ListenKey { get; set; } = string.Empty;
}
