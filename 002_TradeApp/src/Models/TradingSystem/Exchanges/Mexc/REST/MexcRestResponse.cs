/*
 * Maps the "code" and "msg" fields that REST replies share; the generic subclass adds a data
 * payload.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;

internal class MexcRestResponse
{
    [DataMember(Name = "code")]
    public int ErrorCode { get; set; }

    [DataMember(Name = "msg")]
    public string ErrorMessage { get; set; }
}
