/*
 * Holds the futures taker fee rate. SpanDecimalConverter reads it from the taker_fee key as a
 * decimal.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// Futures taker fee rate.
/// </summary>
[DataContract]
internal sealed record GateIoFuturesFeeRate
{
  [DataMember(Name = "taker_fee")]
  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  public decimal TakerFeeRate
  {
    get;
    set;
  }
}
