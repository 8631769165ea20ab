/*
 * Holds the result of a batch cancel: order responses split into a success list and a failure
 * list.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;

internal sealed record BitgetCancelOrdersResult
{
    [DataMember(Name = "successList")]
    public BitgetOrderResponse[] SuccessList { get; set; }

    [DataMember(Name = "failureList")]
    public BitgetOrderResponse[] FailureList { get; set; }
}
