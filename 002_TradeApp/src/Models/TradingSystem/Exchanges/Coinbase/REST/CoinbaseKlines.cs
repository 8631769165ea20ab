/*
 * Wraps the array of bars read from the "candles" key, with equality, hashing, ToString and a
 * shallow Clone built over that single array.
 */
#pragma warning disable 1591

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Runtime.Serialization;
    using SpanJson;


    internal sealed class CoinbaseKlines : IEquatable<CoinbaseKlines>
    {
        /// <summary>
        /// List of entries
        /// </summary>
        [DataMember(Name = "candles")]
        public CoinbaseKline[] Klines { get; set; }


        #region Equality members

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CoinbaseKlines");
            sb.Append(" { ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("Klines = ");
            // Append(object) writes the array's ToString, which is its type name, so the bars
            // themselves never appear in the text; a null array writes nothing after the label.
            builder.Append(this.Klines);
            return true;
        }

        public static Boolean operator !=(CoinbaseKlines left, CoinbaseKlines right) { return !(left == right); }
        public static Boolean operator ==(CoinbaseKlines left, CoinbaseKlines right) { return ReferenceEquals(left, right) || (left is { } && left.Equals(right)); }
        public override Int32 GetHashCode() { return EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<CoinbaseKline[]>.Default.GetHashCode(this.Klines); }
        public override Boolean Equals(Object obj) { return this.Equals(obj as CoinbaseKlines); }
        /// <summary>
        /// Arrays compare by reference under the default comparer, so two wrappers holding separate
        /// arrays of equal bars are unequal; GetHashCode likewise hashes the array reference.
        /// </summary>
        public Boolean Equals(CoinbaseKlines other) { return ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<CoinbaseKline[]>.Default.Equals(this.Klines, other.Klines)); }

        public CoinbaseKlines Clone()
        {
            return new CoinbaseKlines(this);
        }

        private Type EqualityContract => typeof(CoinbaseKlines);

        private CoinbaseKlines(CoinbaseKlines original)
        {
            // Copies the array reference, so the clone and the original share one array, and a
            // change to an element made through either is seen by both.
            this.Klines = original.Klines;
        }

        public CoinbaseKlines()
        {
        }

        #endregion
    }
}

#pragma warning restore 1591
