/*
 * Record read from the REST order book reply, holding the market code, a timestamp and order book
 * units. UpBitOrderBookMapper uses the timestamp as the update id.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    internal sealed record UpBitSpotOrderBookResponse
    {
        [DataMember(Name = "market")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; } = string.Empty;

        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }

        /// <summary>
        /// The empty-array default lets the mapper loop run zero times when the field is absent.
        /// </summary>
        [DataMember(Name = "orderbook_units")]
        public UpBitOrderBookResponseEntry[] Entries { get; set; } = Array.Empty<UpBitOrderBookResponseEntry>();
    }
}
