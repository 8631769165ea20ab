/*
 * Carries the paging state of a product listing: the "next_cursor" string and the "has_next" flag.
 * Both properties are settable and are compared, hashed, printed and copied together.
 */
#pragma warning disable 1591

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using SpanJson;


    internal sealed class CoinbaseProductsPagination : IEquatable<CoinbaseProductsPagination>
    {
        /// <summary>
        /// Cursor for getting the next page of results
        /// </summary>
        [DataMember(Name = "next_cursor")]
        public String NextCursor { get; set; }

        /// <summary>
        /// indicator of whether another page of pagination results exists
        /// </summary>
        [DataMember(Name = "has_next")]
        public Boolean HasNext { get; set; }


        #region Equality members

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CoinbaseProductsPagination");
            sb.Append(" { ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("NextCursor = ");
            // A null cursor appends nothing, giving "CoinbaseProductsPagination { NextCursor = ,
            // HasNext = False }"; the flag prints as True or False.
            builder.Append(this.NextCursor);
            builder.Append(", HasNext = ");
            builder.Append(this.HasNext.ToString());
            return true;
        }

        public static Boolean operator !=(CoinbaseProductsPagination left, CoinbaseProductsPagination right) { return !(left == right); }
        public static Boolean operator ==(CoinbaseProductsPagination left, CoinbaseProductsPagination right) { return ReferenceEquals(left, right) || (left is { } && left.Equals(right)); }
        /// <summary>
        /// The default string comparer hashes a null cursor as 0, and string hashes are randomized
        /// per process, so this value differs between runs and is not fit for storing.
        /// </summary>
        public override Int32 GetHashCode() { return (EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<String>.Default.GetHashCode(this.NextCursor)) * -1521134295 + EqualityComparer<Boolean>.Default.GetHashCode(this.HasNext); }
        public override Boolean Equals(Object obj) { return this.Equals(obj as CoinbaseProductsPagination); }
        /// <summary>
        /// Cursors compare ordinally and case-sensitively, and two null cursors count as equal.
        /// </summary>
        public Boolean Equals(CoinbaseProductsPagination other) { return ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<String>.Default.Equals(this.NextCursor, other.NextCursor) && EqualityComparer<Boolean>.Default.Equals(this.HasNext, other.HasNext)); }

        public CoinbaseProductsPagination Clone()
        {
            return new CoinbaseProductsPagination(this);
        }

        private Type EqualityContract => typeof(CoinbaseProductsPagination);

        private CoinbaseProductsPagination(CoinbaseProductsPagination original)
        {
            // Strings are immutable, so sharing the cursor reference still leaves the clone
            // independent of its source.
            this.NextCursor = original.NextCursor;
            this.HasNext = original.HasNext;
        }

        public CoinbaseProductsPagination()
        {
        }

        #endregion
    }
}

#pragma warning restore 1591
