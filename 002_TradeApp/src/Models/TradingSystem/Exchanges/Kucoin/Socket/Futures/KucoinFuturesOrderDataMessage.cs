/*
 * Maps a futures order event from socket JSON onto typed properties, with a custom converter for
 * most fields. The symbol goes through a string pool converter, status and type strings become
 * enums, the order time becomes a DateTime, and sizes and prices become decimals. The two match
 * fields stay nullable because an event need not carry a fill. Equality, hashing, ToString and the
 * copy constructor each cover the base record's members and then all twelve fields, in declaration
 * order.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures
{
    internal sealed record KucoinFuturesOrderDataMessage : KucoinBaseOrderDataMessage
    {
        /// <summary>
        /// The symbol text is read through SpanStringPoolConverter rather than SpanJson's default
        /// string handling.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "symbol")]
        public string Symbol { get; set; }
        /// <summary>
        /// Side is the only enum here with no custom serializer, so it uses SpanJson's default
        /// handling for KucoinOrderSide.
        /// </summary>
        [DataMember(Name = "side")]
        public KucoinOrderSide Side { get; set; }
        /// <summary>
        /// The JSON key "type" feeds ExecutionType and "orderType" feeds OrderType. Swapping the
        /// attributes would mix up the two enums.
        /// </summary>
        [DataMember(Name = "type")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinExecutionType>))]
        public KucoinExecutionType ExecutionType { get; set; }
        [DataMember(Name = "orderType")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderType>))]
        public KucoinOrderType OrderType { get; set; }
        [DataMember(Name = "tradeType")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinFuturesTradeType>))]
        public KucoinFuturesTradeType TradeType { get; set; }
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<KucoinOrderStatus>))]
        [DataMember(Name = "status")]
        public KucoinOrderStatus Status { get; set; }
        /// <summary>
        /// "orderTime" arrives as a number and SpanDateTimeFromLongConverter turns it into the
        /// DateTime exposed as CreateTime.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
        [DataMember(Name = "orderTime")]
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// "size" is the order quantity and "filledSize" below is how much of it has executed. Both
        /// are parsed by SpanDecimalConverter.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "size")]
        public decimal Quantity { get; set; }
        [DataMember(Name = "filledSize")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal ExecutedQuantity { get; set; }
        [DataMember(Name = "price")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Price { get; set; }
        /// <summary>
        /// Nullable, so when the message has no "matchSize" or "matchPrice" key these keep their
        /// default of null.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        [DataMember(Name = "matchSize")]
        public decimal? TradeQuantity { get; set; }
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        [DataMember(Name = "matchPrice")]
        public decimal? TradePrice { get; set; }
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("KucoinFuturesOrderDataMessage");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("Symbol = ");
            // Symbol is appended as is; a null symbol adds nothing to the text.
            builder.Append(Symbol);
            builder.Append(", Side = ");
            builder.Append(Side.ToString());
            builder.Append(", ExecutionType = ");
            builder.Append(ExecutionType.ToString());
            builder.Append(", OrderType = ");
            builder.Append(OrderType.ToString());
            builder.Append(", TradeType = ");
            builder.Append(TradeType.ToString());
            builder.Append(", Status = ");
            builder.Append(Status.ToString());
            builder.Append(", CreateTime = ");
            builder.Append(CreateTime.ToString());
            builder.Append(", Quantity = ");
            builder.Append(Quantity.ToString());
            builder.Append(", ExecutedQuantity = ");
            builder.Append(ExecutedQuantity.ToString());
            builder.Append(", Price = ");
            builder.Append(Price.ToString());
            builder.Append(", TradeQuantity = ");
            // ToString on a null decimal? gives an empty string, so a missing match prints as
            // "TradeQuantity = " with no value.
            builder.Append(TradeQuantity.ToString());
            builder.Append(", TradePrice = ");
            builder.Append(TradePrice.ToString());
            return true;
        }
        public override int GetHashCode()
        {
            // Folds in the base hash and then each of the twelve fields in turn. Each step
            // multiplies by the constant and adds the next field's hash, so field order changes
            // the result.
            return (((((((((((base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Symbol)) * -1521134295 + EqualityComparer<KucoinOrderSide>.Default.GetHashCode(Side)) * -1521134295 + EqualityComparer<KucoinExecutionType>.Default.GetHashCode(ExecutionType)) * -1521134295 + EqualityComparer<KucoinOrderType>.Default.GetHashCode(OrderType)) * -1521134295 + EqualityComparer<KucoinFuturesTradeType>.Default.GetHashCode(TradeType)) * -1521134295 + EqualityComparer<KucoinOrderStatus>.Default.GetHashCode(Status)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(CreateTime)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Quantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(ExecutedQuantity)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(Price)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(TradeQuantity)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(TradePrice);
        }
        public bool Equals(KucoinFuturesOrderDataMessage? other)
        {
            // Decimal equality ignores scale, so Price 1.0 equals 1.00. The two nullable values
            // are equal when both are null, or when both hold equal values.
            return (object)this == other || (base.Equals(other) && EqualityComparer<string>.Default.Equals(Symbol, other.Symbol) && EqualityComparer<KucoinOrderSide>.Default.Equals(Side, other.Side) && EqualityComparer<KucoinExecutionType>.Default.Equals(ExecutionType, other.ExecutionType) && EqualityComparer<KucoinOrderType>.Default.Equals(OrderType, other.OrderType) && EqualityComparer<KucoinFuturesTradeType>.Default.Equals(TradeType, other.TradeType) && EqualityComparer<KucoinOrderStatus>.Default.Equals(Status, other.Status) && EqualityComparer<DateTime>.Default.Equals(CreateTime, other.CreateTime) && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity) && EqualityComparer<decimal>.Default.Equals(ExecutedQuantity, other.ExecutedQuantity) && EqualityComparer<decimal>.Default.Equals(Price, other.Price) && EqualityComparer<decimal?>.Default.Equals(TradeQuantity, other.TradeQuantity) && EqualityComparer<decimal?>.Default.Equals(TradePrice, other.TradePrice));
        }
        /// <summary>
        /// Called with the base copy first, then copies every field, so the copy matches the
        /// original under Equals.
        /// </summary>
        private KucoinFuturesOrderDataMessage(KucoinFuturesOrderDataMessage original) : base(original)
        {
            Symbol = original.Symbol;
            Side = original.Side;
            ExecutionType = original.ExecutionType;
            OrderType = original.OrderType;
            TradeType = original.TradeType;
            Status = original.Status;
            CreateTime = original.CreateTime;
            Quantity = original.Quantity;
            ExecutedQuantity = original.ExecutedQuantity;
            Price = original.Price;
            TradeQuantity = original.TradeQuantity;
            TradePrice = original.TradePrice;
        }
        public KucoinFuturesOrderDataMessage()
        {
            // Symbol starts as an empty string rather than null until deserialization sets it.
            Symbol = string.Empty;
        }
    }
}
