/*
 * Carries a futures position update: contract symbol, ADL text, two optional leverage values and
 * the margin mode. The class writes out record-style behavior itself: an EqualityContract, value
 * equality and the == and != operators, a matching hash, a formatted ToString and Clone. Clone
 * goes through the private copy constructor, which takes every property from the source.
 */
using SpanJson;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket.Futures
{
    internal sealed class KucoinFuturesPositionMessage : IEquatable<KucoinFuturesPositionMessage>
    {
        /// <summary>
        /// Always the exact class type, and it feeds both the hash and Equals. Because the class is
        /// sealed, two instances always agree on it.
        /// </summary>
        private Type EqualityContract
        {
            get { return typeof(KucoinFuturesPositionMessage); }
        }
        /// <summary>
        /// The JSON key "symbol" fills Contract, read through SpanStringPoolConverter. It starts as
        /// an empty string when the key is absent.
        /// </summary>
        [DataMember(Name = "symbol")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Contract { get; set; } = string.Empty;
        /// <summary>
        /// Starts as null despite the non-nullable type, which is why the hash and Equals use a
        /// string? comparer for it.
        /// </summary>
        [DataMember(Name = "adl")]
        public string AdlPercentage { get; set; } = null!;
        /// <summary>
        /// "leverage" maps to CrossLeverage and "realLeverage" to IsolatedLeverage. Each stays null
        /// when its key is absent.
        /// </summary>
        [DataMember(Name = "leverage")]
        public decimal? CrossLeverage { get; set; } = null;
        [DataMember(Name = "realLeverage")]
        public decimal? IsolatedLeverage { get; set; } = null;
        [DataMember(Name = "marginMode")]
        public KucoinMarginMode MarginMode { get; set; }
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("KucoinFuturesPositionMessage");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the thread's stack is too low,
            // rather than risk overflowing it while printing.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Contract = ");
            builder.Append(Contract);
            builder.Append(", AdlPercentage = ");
            builder.Append(AdlPercentage);
            builder.Append(", CrossLeverage = ");
            builder.Append(CrossLeverage.ToString());
            builder.Append(", IsolatedLeverage = ");
            builder.Append(IsolatedLeverage.ToString());
            builder.Append(", MarginMode = ");
            builder.Append(MarginMode.ToString());
            return true;
        }
        public static bool operator !=(KucoinFuturesPositionMessage? left, KucoinFuturesPositionMessage? right)
        {
            // Defined as the negation of ==, so the two operators cannot disagree.
            return !(left == right);
        }
        public static bool operator ==(KucoinFuturesPositionMessage? left, KucoinFuturesPositionMessage? right)
        {
            // Two nulls, or the same reference, are equal. A null left with a non-null right gives
            // false. Otherwise left.Equals decides.
            return (object)left == right || (left is not null && left.Equals(right));
        }
        public override int GetHashCode()
        {
            return ((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Contract)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(AdlPercentage)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(CrossLeverage)) * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(IsolatedLeverage)) * -1521134295 + EqualityComparer<KucoinMarginMode>.Default.GetHashCode(MarginMode);
        }
        public override bool Equals(object? obj)
        {
            // A null argument, or an object of any other type, becomes null through the as cast,
            // so the result is false.
            return Equals(obj as KucoinFuturesPositionMessage);
        }
        public bool Equals(KucoinFuturesPositionMessage? other)
        {
            // Compares EqualityContract first, then each property with its default comparer. A
            // null other returns false.
            return (object)this == other || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(Contract, other.Contract) && EqualityComparer<string?>.Default.Equals(AdlPercentage, other.AdlPercentage) && EqualityComparer<decimal?>.Default.Equals(CrossLeverage, other.CrossLeverage) && EqualityComparer<decimal?>.Default.Equals(IsolatedLeverage, other.IsolatedLeverage) && EqualityComparer<KucoinMarginMode>.Default.Equals(MarginMode, other.MarginMode));
        }
        public KucoinFuturesPositionMessage Clone()
        {
            // Returns a new instance that holds the same property values; the strings are shared
            // references, not duplicated text.
            return new KucoinFuturesPositionMessage(this);
        }
        private KucoinFuturesPositionMessage(KucoinFuturesPositionMessage original)
        {
            Contract = original.Contract;
            AdlPercentage = original.AdlPercentage;
            CrossLeverage = original.CrossLeverage;
            IsolatedLeverage = original.IsolatedLeverage;
            MarginMode = original.MarginMode;
        }
        public KucoinFuturesPositionMessage()
        {
        }
    }
}
