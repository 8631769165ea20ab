/*
 * Record for one trade from the REST trade list, read by UpBitTradeMapper.ToTick. The timestamp is
 * converted from milliseconds, and the price and volume arrive as raw decimals before symbol
 * conversion.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.UpBit.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    internal sealed record UpBitSpotTrade
    {
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "market")]
        public string Symbol { get; set; } = string.Empty;

        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }

        [DataMember(Name = "trade_price")]
        public decimal Price { get; set; }

        [DataMember(Name = "trade_volume")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// ToTick turns ASK into Sell and any other value into Buy.
        /// </summary>
        [DataMember(Name = "ask_bid")]
        public UpBitOrderSide Side { get; set; }
    }
}
