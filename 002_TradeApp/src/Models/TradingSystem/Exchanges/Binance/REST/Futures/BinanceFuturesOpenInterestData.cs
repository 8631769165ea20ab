/*
 * Holds an open-interest reading for one symbol from the "symbol", "openInterest" and "time" JSON
 * keys. Time goes through a converter that reads a long into a nullable DateTime. The class gives
 * value equality and a matching hash over its type and all three properties. It also has a text
 * form and a Clone that copies them into a new instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
    internal sealed class BinanceFuturesOpenInterestData : IEquatable<BinanceFuturesOpenInterestData>
    {
        /// <summary>
        /// Equals and GetHashCode use this so an instance only matches another of exactly this
        /// type.
        /// </summary>
        private Type EqualityContract => typeof(BinanceFuturesOpenInterestData);


        /// <summary>
        /// Symbol.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "symbol")]
        public string Symbol { get; set; }


        /// <summary>
        /// Open interest.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "openInterest")]
        public decimal OpenInterest { get; set; }


        /// <summary>
        /// Time.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
        [DataMember(Name = "time")]
        public DateTime? Time { get; set; }

        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            _ = str.Append("BinanceFuturesOpenInterestData");
            _ = str.Append(" { ");
            if (PrintMembers(str))
                _ = str.Append(' ');

            _ = str.Append('}');
            return str.ToString();
        }

        /// <summary>
        /// Writes text such as "Symbol = X, OpenInterest = 12.5, Time = ...".
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder str)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly full, instead of
            // overflowing.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            _ = str.Append("Symbol = ");
            _ = str.Append(this.Symbol);
            _ = str.Append(", OpenInterest = ");
            // The decimal is boxed here, but the appended text is still its own ToString result.
            _ = str.Append((object)this.OpenInterest);
            _ = str.Append(", Time = ");
            // A null Time gives an empty string, so the text ends with "Time = " and nothing after
            // it.
            _ = str.Append(this.Time.ToString());
            return true;
        }

        public static bool operator !=(BinanceFuturesOpenInterestData left, BinanceFuturesOpenInterestData right) => !(left == right);

        public static bool operator ==(BinanceFuturesOpenInterestData left, BinanceFuturesOpenInterestData right) => left is null ? right is null : left.Equals(right);
        

        /// <summary>
        /// Folds Symbol, OpenInterest and Time into the type seed. A null Time hashes to 0.
        /// </summary>
        public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.OpenInterest)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(this.Time);

        public override bool Equals(object obj) => Equals(obj as BinanceFuturesOpenInterestData);

        /// <summary>
        /// Two null Times count as equal, and a null Time never equals one with a value. All three
        /// values must match for the result to be true.
        /// </summary>
        public bool Equals(BinanceFuturesOpenInterestData other) => (object)this == (object)other || other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && EqualityComparer<decimal>.Default.Equals(this.OpenInterest, other.OpenInterest) && EqualityComparer<DateTime?>.Default.Equals(this.Time, other.Time);

        public BinanceFuturesOpenInterestData Clone() => new(this);

        /// <summary>
        /// The copy shares the Symbol string and copies the decimal and the nullable time by value.
        /// </summary>
        private BinanceFuturesOpenInterestData(BinanceFuturesOpenInterestData original)
        {
            this.Symbol = original.Symbol;
            this.OpenInterest = original.OpenInterest;
            this.Time = original.Time;
        }

        public BinanceFuturesOpenInterestData()
        {
            // Symbol starts empty, OpenInterest at 0, and Time as null.
            this.Symbol = string.Empty;
        }
    }
}
