/*
 * Reads the server clock from the "epochMillis" key into Time through the custom converter on it.
 * As a record, its ==, != and Equals(object) route into the Equals and GetHashCode given here, and
 * with-expressions use the protected copy constructor.
 */
#pragma warning disable 1591

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Text.Json.Serialization;
    using SpanJson;
    using Braroro.JSON;


    public record CoinbaseServerTime
    {
        /// <summary>
        /// Time in unix timestamp milliseconds
        /// </summary>
        [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
        [DataMember(Name = "epochMillis")]
        public Int64 Time { get; set; }


        #region Equality members

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CoinbaseServerTime");
            sb.Append(" { ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        protected virtual Boolean PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("Time = ");
            builder.Append(this.Time.ToString());
            return true;
        }

        public override Int32 GetHashCode() { return EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<Int64>.Default.GetHashCode(this.Time); }
        /// <summary>
        /// EqualityContract is virtual because the record is not sealed: an instance of a derived
        /// record reports its own type, so it never equals a plain CoinbaseServerTime with the same
        /// Time.
        /// </summary>
        public virtual Boolean Equals(CoinbaseServerTime other) { return ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<Int64>.Default.Equals(this.Time, other.Time)); }

        protected virtual Type EqualityContract => typeof(CoinbaseServerTime);

        protected CoinbaseServerTime(CoinbaseServerTime original)
        {
            // Copies Time so that a with-expression starts from the source value before applying
            // its changes.
            this.Time = original.Time;
        }

        public CoinbaseServerTime()
        {
        }

        #endregion
    }
}

#pragma warning restore 1591
