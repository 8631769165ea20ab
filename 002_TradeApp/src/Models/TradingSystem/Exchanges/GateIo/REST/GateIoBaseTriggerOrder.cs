using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;

/// <summary>
/// Gate.io base trigger order model
/// </summary>
internal record GateIoBaseTriggerOrder
{
    /// <summary>
    /// Gets or sets the order ID
    /// </summary>
    [DataMember(Name = "id")]
    public long Id { get; set; }
}
