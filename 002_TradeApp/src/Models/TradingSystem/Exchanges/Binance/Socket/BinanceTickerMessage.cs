/*
 * Describes one ticker update read from a socket feed. Each property is bound to a short JSON key
 * through DataMember, and most numeric fields are read by custom SpanJson converters instead of
 * the default ones. The event type key comes from the base record.
 */
using System.Runtime.Serialization;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket
{
    internal sealed record BinanceTickerMessage : BinanceSocketMessage
    {
        [DataMember(Name = "s")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; } = string.Empty;

        /// <summary>
        /// Keys "p" and "P" differ only in case, so these names must stay exactly as written for
        /// each value to land in its own property.
        /// </summary>
        [DataMember(Name = "p")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal PriceChange { get; set; }

        [DataMember(Name = "P")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal PriceChangePercent { get; set; }

        /// <summary>
        /// Unlike the other prices, the last price is held as RawDecimal through its own converter.
        /// </summary>
        [DataMember(Name = "c")]
        [JsonCustomSerializer(typeof(SpanRawDecimalConverter))]
        public RawDecimal LastPrice { get; set; }

        /// <summary>
        /// A message without key "b" (or "a" below) leaves the property null rather than zero.
        /// </summary>
        [DataMember(Name = "b")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? BestBidPrice { get; set; }

        [DataMember(Name = "a")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? BestAskPrice { get; set; }

        [DataMember(Name = "q")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal TotalQuoteAssetVolume { get; set; }

        /// <summary>
        /// No custom converter here, so SpanJson's default integer handling reads the trade count.
        /// </summary>
        [DataMember(Name = "n")]
        public int TotalTrades { get; set; }
    }

}
