/*
 * Holds only the last trade price from a REST ticker reply; it stays null when the field is
 * absent.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    internal sealed record UpBitSpotTicker
    {
        [DataMember(Name = "trade_price")]
        public decimal? LastPrice { get; set; }
    }
}
