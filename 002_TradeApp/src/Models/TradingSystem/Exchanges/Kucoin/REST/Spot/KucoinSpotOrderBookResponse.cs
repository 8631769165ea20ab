/*
 * Carries one order book reply as four JSON fields named by DataMember; sequence and both
 * price-level lists are read through the custom converters named on them, while time is a plain
 * number.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

internal sealed class KucoinSpotOrderBookResponse
    {
        [DataMember(Name = "sequence")]
        [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
        public long Sequence { get; set; }

        [DataMember(Name = "time")]
        public long Timestamp { get; set; }

        /// <summary>
        /// Asks and Bids share one formatter, so a change to it alters both sides.
        /// </summary>
        [DataMember(Name = "asks")]
        [JsonCustomSerializer(typeof(KucoinSpotOrderBookRestArrayFormatter))]
        public List<RawDecimalOrderBookEntry> Asks { get; set; }

        [DataMember(Name = "bids")]
        [JsonCustomSerializer(typeof(KucoinSpotOrderBookRestArrayFormatter))]
        public List<RawDecimalOrderBookEntry> Bids { get; set; }
    }
