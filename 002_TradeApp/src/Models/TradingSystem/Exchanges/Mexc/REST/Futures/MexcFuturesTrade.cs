using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Mexc.REST.Futures;

[DataContract]
internal sealed record MexcFuturesTrade
{
    /// <summary>
    /// Short one-letter JSON names match the exchange payload keys.
    /// </summary>
    [DataMember(Name = "p")] public decimal Price { get; set; }

    /// <summary>
    /// Side of the trade: 1 for Buy, 2 for Sell
    /// </summary>
    [DataMember(Name = "T")] public int Side { get; set; }

    [DataMember(Name = "v")] public decimal Quantity { get; set; }

    /// <summary>
    /// Trade time as sent by the exchange; no unit conversion happens in this type.
    /// </summary>
    [DataMember(Name = "t")] public long Timestamp { get; set; }
}
