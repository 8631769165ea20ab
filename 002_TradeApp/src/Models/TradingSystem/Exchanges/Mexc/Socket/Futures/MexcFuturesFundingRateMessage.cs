using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.Socket.Futures;

/// <summary>
/// Data of the push.funding.rate channel; the next settlement time is in Unix milliseconds.
/// </summary>
internal sealed class MexcFuturesFundingRateMessage
{
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    [DataMember(Name = "rate")]
    public decimal Rate { get; set; }

    [DataMember(Name = "nextSettleTime")]
    public long NextSettleTime { get; set; }
}
