using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// Result of a futures order cancellation: Succeeded/ErrorMessage on the wire.
/// </summary>
[DataContract]
internal sealed record GateIoFuturesCancelOrderResult
{
  [DataMember(Name = "succeeded")]
  public bool Succeeded { get; set; }

  /// <summary>
  /// Starts empty rather than null, but an explicit JSON null on the wire still sets it to null.
  /// </summary>
  [DataMember(Name = "message")]
  public string? ErrorMessage { get; set; } = string.Empty;
}
