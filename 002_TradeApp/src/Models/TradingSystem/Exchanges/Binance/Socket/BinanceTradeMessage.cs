/*
 * Maps one trade event from the socket feed onto a record. Each property is bound to a one-letter
 * JSON key, and price, quantity and trade time are read through the custom SpanJson converters
 * named in their attributes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SpanJson;
using Braroro;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket
{
    internal sealed record BinanceTradeMessage : BinanceSocketMessage
    {

        [DataMember(Name = "s"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; }

        [DataMember(Name = "p"), JsonCustomSerializerAttribute(typeof(SpanRawDecimalConverter))]
        public RawDecimal Price { get; set; }

        [DataMember(Name = "q"), JsonCustomSerializerAttribute(typeof(SpanRawDecimalConverter))]
        public RawDecimal Quantity { get; set; }

        [DataMember(Name = "T"), JsonCustomSerializerAttribute(typeof(SpanDateTimeFromLongConverter))]
        public DateTime TradeTime { get; set; }

        [DataMember(Name = "m")]
        public bool IsBuyerMarketMaker { get; set; }

        /// <summary>
        /// Symbol starts as an empty string, so it is non-null even when the "s" key is absent.
        /// </summary>
        public BinanceTradeMessage() => Symbol = string.Empty;
    }
}
