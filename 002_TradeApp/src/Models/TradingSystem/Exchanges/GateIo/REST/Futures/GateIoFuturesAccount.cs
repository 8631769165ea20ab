/*
 * Holds one futures account's balances as read from a response: its currency, total and available
 * amounts, and whether dual mode is on. The amounts use SpanDecimalConverter and the currency uses
 * SpanStringPoolConverter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// Futures account response.
/// </summary>
[DataContract]
internal sealed record GateIoFuturesAccount
{
  [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
  [DataMember(Name = "currency")]
  public string Asset { get; set; } = string.Empty;

  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  [DataMember(Name = "total")]
  public decimal Total { get; set; }

  [JsonCustomSerializer(typeof(SpanDecimalConverter))]
  [DataMember(Name = "available")]
  public decimal Available { get; set; }

  /// <summary>
  /// The exchange calls this dual mode. It has no custom converter, so it is read as a plain JSON
  /// boolean.
  /// </summary>
  [DataMember(Name = "in_dual_mode")]
  public bool IsHedgeMode { get; set; }
}
