/*
 * Defines the JSON message records in the Bitget socket namespace that SpanJson reads: abstract
 * account and fill shapes for concrete message types to implement, plus concrete fee-detail and
 * order-book messages. DataMember names bind the short JSON keys to the properties, and custom
 * converters read pooled strings, decimals and the timestamp.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.REST;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Socket
{
    internal abstract record BitgetAccountMessage
    {
        public abstract string? Asset { get; set; }
        public abstract decimal AvailableBalance { get; set; }
        public abstract decimal FrozenBalance { get; set; }
    }

    internal sealed record BitgetFeeDetailMessage
    {
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "feeCoin")]
        public string Coin { get; set; }
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "totalFee")]
        public decimal TotalFee { get; set; }

        public BitgetFeeDetailMessage()
        {
            // Coin is set here so that it is non-null even if nothing assigns it later.
            Coin = string.Empty;
        }
    }

    internal abstract record BitgetFillMessage
    {
        public abstract string OrderID { get; set; }
        public abstract string TradeID { get; set; }
        public abstract string Symbol { get; set; }
        public abstract string OrderType { get; set; }
        public abstract decimal Price { get; set; }
        public abstract BitgetOrderSide Side { get; set; }
        public abstract decimal Quantity { get; set; }
        /// <summary>
        /// It is get-only and nullable, so implementations decide where the fee detail comes from
        /// and may supply none.
        /// </summary>
        public abstract BitgetFeeDetailMessage? FeeDetail { get; }
        public abstract DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// As a record it compares by value, but Asks and Bids are arrays, so two messages with equal
    /// entries held in different array instances are not equal.
    /// </summary>
    internal sealed record BitgetOrderBookMessage
    {
        [DataMember(Name = "asks")]
        public BitgetOrderBookSocketEntry[] Asks { get; set; }
        [DataMember(Name = "bids")]
        public BitgetOrderBookSocketEntry[] Bids { get; set; }
        [DataMember(Name = "seq")]
        public long SequenceId { get; set; }
        [DataMember(Name = "pseq")]
        public long PreviousSequenceId { get; set; }
        [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
        [DataMember(Name = "ts")]
        public long Timestamp { get; set; }

        public BitgetOrderBookMessage()
        {
            // Empty arrays instead of null let callers iterate Asks and Bids without a null check
            // when a side is never assigned.
            Asks = Array.Empty<BitgetOrderBookSocketEntry>();
            Bids = Array.Empty<BitgetOrderBookSocketEntry>();
        }
    }
}
