/*
 * Holds one candlestick bar of a product: open time plus open, high, low, close and volume, each
 * bound to a JSON key by its DataMember name and read through the custom converter named on it.
 * The properties are init-only, so once construction or Clone is done, a bar changes only by
 * building a new one. Equality, hashing, ToString and Clone all walk the same six properties in
 * the same order, so any property added later has to go into each of them to keep equal bars
 * hashing alike.
 */
#pragma warning disable 1591

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using SpanJson;
    using Braroro.JSON;


    /// <summary>
    /// Coinbase Kline (Candlestick bar) for a product.
    /// </summary>
    internal sealed class CoinbaseKline : IEquatable<CoinbaseKline>
    {
        /// <summary>
        /// Kline open time
        /// </summary>
        [JsonCustomSerializer(typeof(SpanLongFromStringConverter))]
        [DataMember(Name = "start")]
        public long OpenTime { get; init; }

        /// <summary>
        /// Kline open price
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "open")]
        public decimal Open { get; init; }

        /// <summary>
        /// Kline high price
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "high")]
        public decimal High { get; init; }

        /// <summary>
        /// Kline low price
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "low")]
        public decimal Low { get; init; }

        /// <summary>
        /// Kline close price
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "close")]
        public decimal Close { get; init; }

        /// <summary>
        /// Base asset volume
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "volume")]
        public decimal Volume { get; init; }


        #region Equality members

        /// <summary>
        /// Produces text such as "CoinbaseKline { OpenTime = 1, Open = 2, High = 3, Low = 1, Close
        /// = 2, Volume = 5 }", with the decimals formatted by the current culture.
        /// </summary>
        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CoinbaseKline");
            sb.Append(" { ");
            // PrintMembers always returns true, so the space before the closing brace is always
            // written.
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException rather than overflowing the stack when
            // little stack remains.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("OpenTime = ");
            builder.Append(OpenTime.ToString());
            builder.Append(", Open = ");
            builder.Append(Open.ToString());
            builder.Append(", High = ");
            builder.Append(High.ToString());
            builder.Append(", Low = ");
            builder.Append(Low.ToString());
            builder.Append(", Close = ");
            builder.Append(Close.ToString());
            builder.Append(", Volume = ");
            builder.Append(this.Volume.ToString());
            return true;
        }

        public static Boolean operator !=(CoinbaseKline left, CoinbaseKline right) { return !(left == right); }
        /// <summary>
        /// True when both sides are the same reference, including both null; a null left with a
        /// non-null right gives false, and otherwise the member-wise Equals decides.
        /// </summary>
        public static Boolean operator ==(CoinbaseKline left, CoinbaseKline right) { return ReferenceEquals(left, right) || (left is { } && left.Equals(right)); }
        public override Int32 GetHashCode()
        {
            // Folds the type's hash and each property's hash by multiplying the running value by
            // -1521134295 and adding the next hash, so the result depends on the order of the
            // properties as well as their values.
            return (((((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<Int64>.Default.GetHashCode(this.OpenTime)) * -1521134295 + EqualityComparer<Decimal>.Default.GetHashCode(this.Open)) * -1521134295 + EqualityComparer<Decimal>.Default.GetHashCode(this.High)) * -1521134295 + EqualityComparer<Decimal>.Default.GetHashCode(this.Low)) * -1521134295 + EqualityComparer<Decimal>.Default.GetHashCode(this.Close)) * -1521134295 + EqualityComparer<Decimal>.Default.GetHashCode(this.Volume);
        }
        public override Boolean Equals(Object obj) { return this.Equals(obj as CoinbaseKline); }
        /// <summary>
        /// Decimals compare by value, so bars holding 1.0 and 1.00 in the same property count as
        /// equal; the contract check always passes for a non-null other because the class is
        /// sealed.
        /// </summary>
        public Boolean Equals(CoinbaseKline other) { return ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<Int64>.Default.Equals(this.OpenTime, other.OpenTime) && EqualityComparer<Decimal>.Default.Equals(this.Open, other.Open) && EqualityComparer<Decimal>.Default.Equals(this.High, other.High) && EqualityComparer<Decimal>.Default.Equals(this.Low, other.Low) && EqualityComparer<Decimal>.Default.Equals(this.Close, other.Close) && EqualityComparer<Decimal>.Default.Equals(this.Volume, other.Volume)); }

        public CoinbaseKline Clone()
        {
            return new CoinbaseKline(this);
        }

        private Type EqualityContract => typeof(CoinbaseKline);

        /// <summary>
        /// Copies the six values one by one; setting init-only properties is allowed here because
        /// this runs as a constructor.
        /// </summary>
        private CoinbaseKline(CoinbaseKline original)
        {
            this.OpenTime = original.OpenTime;
            this.Open = original.Open;
            this.High = original.High;
            this.Low = original.Low;
            this.Close = original.Close;
            this.Volume = original.Volume;
        }

        /// <summary>
        /// Declaring the private copy constructor removes the implicit parameterless one, so this
        /// keeps new CoinbaseKline { ... } initializers working.
        /// </summary>
        public CoinbaseKline()
        {
        }

        #endregion
    }
}

#pragma warning restore 1591
