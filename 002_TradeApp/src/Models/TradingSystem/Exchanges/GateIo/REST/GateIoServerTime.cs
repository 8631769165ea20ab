using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST;

/// <summary>
/// Gate.io server time model
/// </summary>
internal sealed record GateIoServerTime
{
    /// <summary>
    /// Gets or sets the number of milliseconds since then epoch(1970-01-01 00:00:00 UTC)
    /// </summary>
    [DataMember(Name = "server_time")]
    public long ServerTimeMs { get; set; }
}
