/*
 * Adds a typed payload under "data" to the base reply's code and message.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST;


internal sealed class MexcRestResponse<T> : MexcRestResponse
{

    [DataMember(Name = "data")]
    public T Data { get; set; }
}
