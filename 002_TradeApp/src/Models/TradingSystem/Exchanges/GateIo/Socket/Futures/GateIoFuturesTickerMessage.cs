/*
 * Holds one futures ticker update from a Gate.io socket message. The prices, change and volume are
 * read through the decimal converters named on their attributes. MarkPrice and FundingRate use the
 * nullable converter and decimal? type, so they can stay null, while the other numbers cannot.
 * ToString, Equals, the equality operators and GetHashCode all cover the same six properties.
 * Clone gives an independent copy through a private copy constructor, so changing one instance
 * afterwards never changes the other.
 */
using System.Runtime.Serialization;
using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures
{

    internal sealed class GateIoFuturesTickerMessage : IEquatable<GateIoFuturesTickerMessage>
    {
        /// <summary>
        /// Futures contract name
        /// </summary>
        [DataMember(Name = "contract")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Contract
        {
			get;
			set;
		} = string.Empty;

        /// <summary>
        /// Latest futures price
        /// </summary>
        [DataMember(Name = "last")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal LastPrice
        {
			get;
			set;
		}

        /// <summary>
        /// Marked price
        /// </summary>
        [DataMember(Name = "mark_price")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? MarkPrice
        {
			get;
			set;
		}

        /// <summary>
        /// Price change percentage in the last 24 hours
        /// </summary>
        [DataMember(Name = "change_percentage")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal ChangePercentage24h
        {
			get;
			set;
		}

        /// <summary>
        /// Quote trading volume in the last 24 hours
        /// </summary>
        [DataMember(Name = "volume_24h_quote")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal QuoteVolume
        {
			get;
			set;
		}

        /// <summary>
        /// Current funding rate
        /// </summary>
        [DataMember(Name = "funding_rate")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? FundingRate
        {
			get;
			set;
		}

        #region Object

        /// <summary>
        /// Produces text such as "GateIoFuturesTickerMessage { Contract = X, LastPrice = 100.50,
        /// MarkPrice = , ... }". Decimals keep their scale here, so 100.5 and 100.50 print
        /// differently even though Equals treats them as equal.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"GateIoFuturesTickerMessage");
            sb.Append($" {{ ");

            // Always true, so a space always precedes the closing brace.
            if (ToString(sb))
                sb.Append(' ');

            sb.Append($"}}");

            return sb.ToString();
        }

        bool ToString(System.Text.StringBuilder sb)
        {
			// Guards against stack exhaustion by throwing InsufficientExecutionStackException
			// before any text is appended.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append($"{nameof(Contract)} = {Contract}");
            sb.Append($", {nameof(LastPrice)} = {LastPrice}");
            sb.Append($", {nameof(MarkPrice)} = {MarkPrice}");
            sb.Append($", {nameof(ChangePercentage24h)} = {ChangePercentage24h}");
            sb.Append($", {nameof(QuoteVolume)} = {QuoteVolume}");
            sb.Append($", {nameof(FundingRate)} = {FundingRate}");
            
            return true;
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Short-circuits on the same reference or two nulls. A null left with a non-null right
        /// returns false, and anything else defers to Equals.
        /// </summary>
        public static bool operator == (GateIoFuturesTickerMessage left, GateIoFuturesTickerMessage right)
        {
            return object.ReferenceEquals(left, right) || (((object)left! != null) && @left.Equals(right));
        }

        public static bool operator != (GateIoFuturesTickerMessage left, GateIoFuturesTickerMessage right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds with the type's hash, then multiplies by -1521134295 and adds each
                // property's hash, wrapping silently on overflow because of unchecked. The
                // properties and their order match Equals, which keeps equal instances on equal
                // hashes.
                var hashCode = EqualityContract.GetHashCode();
                hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Contract!);
                // The null-forgiving operator changes nothing at run time; it only affects
                // compiler warnings.
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(LastPrice!);
                // A null MarkPrice contributes 0 through the default nullable comparer.
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(MarkPrice!);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(ChangePercentage24h);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(QuoteVolume);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(FundingRate!);
                return hashCode;
            }
        }

        public override bool Equals(object? obj)
        {
            // Anything that is not this type arrives as null and compares unequal.
            return Equals(obj as GateIoFuturesTickerMessage);
        }

        public bool Equals(GateIoFuturesTickerMessage? other)
        {
            // Decimal comparison is by numeric value, so LastPrice 100.5 matches 100.50. Two null
            // MarkPrice or FundingRate values are equal, while null against any number is not.
            return object.ReferenceEquals(this, other) || ((other is not null) 
            && EqualityContract == other.EqualityContract
            && EqualityComparer<string>.Default.Equals(Contract, other.Contract)
            && EqualityComparer<decimal>.Default.Equals(LastPrice, other.LastPrice)
            && EqualityComparer<decimal?>.Default.Equals(MarkPrice, other.MarkPrice)
            && EqualityComparer<decimal>.Default.Equals(ChangePercentage24h, other.ChangePercentage24h)
            && EqualityComparer<decimal>.Default.Equals(QuoteVolume, other.QuoteVolume)
            && EqualityComparer<decimal?>.Default.Equals(FundingRate, other.FundingRate));
        }

        private Type EqualityContract
        { 
            get
            {
                return typeof(GateIoFuturesTickerMessage);
            }
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// The copy shares the Contract string and copies every value-typed property, including the
        /// nullable decimals.
        /// </summary>
        public GateIoFuturesTickerMessage Clone()
        {
            return new GateIoFuturesTickerMessage(this);
        }

        private GateIoFuturesTickerMessage(GateIoFuturesTickerMessage original)
        {
			Contract = original.Contract;
            LastPrice = original.LastPrice;
            MarkPrice = original.MarkPrice;
            ChangePercentage24h = original.ChangePercentage24h;
            QuoteVolume = original.QuoteVolume;
            FundingRate = original.FundingRate;
		}

		/// <summary>
		/// Leaves Contract empty, MarkPrice and FundingRate null, and the other decimals zero.
		/// </summary>
		public GateIoFuturesTickerMessage()
        {
        }

        #endregion
    }
}
