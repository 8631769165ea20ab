/*
 * Holds one futures order book change message read from the socket: a sequence, a timestamp and a
 * change that a custom formatter parses. Value equality, hashing, text output and copying all run
 * through the base record's members first and then these three fields.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.TradingSystem.Exchanges.Kucoin.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures
{
    internal sealed record KucoinFuturesOrderBookMessage : KucoinSocketMessage
    {
        [DataMember(Name = "sequence")]
        public long Sequence { get; set; }
        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }
        [DataMember(Name = "change")]
        [JsonCustomSerializer(typeof(KucoinFuturesOrderBookChangeFormatter))]
        public KucoinFuturesOrderBookChange Change { get; set; }
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("KucoinFuturesOrderBookMessage");
            stringBuilder.Append(" { ");
            // PrintMembers here always returns true, so a space always comes before the closing
            // brace.
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
                builder.Append(", ");
            builder.Append("Sequence = ");
            builder.Append(Sequence.ToString());
            builder.Append(", Timestamp = ");
            builder.Append(Timestamp.ToString());
            builder.Append(", Change = ");
            builder.Append(Change.ToString());
            return true;
        }
        public override int GetHashCode()
        {
            // Starts from the base hash, then for each field multiplies the running value by the
            // constant and adds the field's hash, in the same order Equals compares them.
            return ((base.GetHashCode() * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Sequence)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(Timestamp)) * -1521134295 + EqualityComparer<KucoinFuturesOrderBookChange>.Default.GetHashCode(Change);
        }
        public bool Equals(KucoinFuturesOrderBookMessage? other)
        {
            // A reference match returns true at once; the field checks run only after base.Equals
            // accepts other.
            return (object)this == other || (base.Equals(other) && EqualityComparer<long>.Default.Equals(Sequence, other.Sequence) && EqualityComparer<long>.Default.Equals(Timestamp, other.Timestamp) && EqualityComparer<KucoinFuturesOrderBookChange>.Default.Equals(Change, other.Change));
        }
        /// <summary>
        /// Lets the base copy its own members, then assigns the three fields from original.
        /// </summary>
        private KucoinFuturesOrderBookMessage(KucoinFuturesOrderBookMessage original) : base(original)
        {
            Sequence = original.Sequence;
            Timestamp = original.Timestamp;
            Change = original.Change;
        }
        public KucoinFuturesOrderBookMessage()
        {
        }
    }
}
