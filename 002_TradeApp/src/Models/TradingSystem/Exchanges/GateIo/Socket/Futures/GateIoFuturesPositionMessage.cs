/*
 * Holds one futures position update read from a Gate.io socket message. Each property is mapped to
 * a JSON key by its DataMember name, and Contract also goes through the converter named on its
 * attribute. Equals, ==, != and GetHashCode all work on the same six properties plus a fixed type
 * token, so two separately parsed messages with equal fields count as equal and hash alike.
 * ToString lists every property, and Clone copies them into a new instance through a private copy
 * constructor.
 */
using System.Runtime.Serialization;
using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures
{

    internal sealed class GateIoFuturesPositionMessage : IEquatable<GateIoFuturesPositionMessage>
    {
        /// <summary>
        /// Name of the futures
        /// </summary>
        [DataMember(Name = "contract")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Contract
        {
			get;
			set;
		} = string.Empty;

        /// <summary>
        /// ADL risk level (1 to 5)
        /// </summary>
        [DataMember(Name = "adl_ranking")]
        public byte? AdlRanking
        {
			get;
			set;
		}

        /// <summary>
        /// Actual leverage in use
        /// </summary>
        [DataMember(Name = "leverage")]
        public int CurrentLeverage
        {
			get;
			set;
		}

        /// <summary>
        /// Cross margin leverage
        /// </summary>
        [DataMember(Name = "cross_leverage_limit")]
        public decimal CrossLeverage
        {
			get;
			set;
		}

        /// <summary>
        /// Maximum position leverage
        /// </summary>
        [DataMember(Name = "leverage_max")]
        public int MaxLeverage
        {
			get;
			set;
		}

        /// <summary>
        /// Risk limit for next tier position
        /// </summary>
        [DataMember(Name = "risk_limit")]
        public int RiskLimit
        {
			get;
			set;
		}

        #region Object

        /// <summary>
        /// Builds text such as "GateIoFuturesPositionMessage { Contract = X, AdlRanking = ,
        /// CurrentLeverage = 10, ... RiskLimit = 0 }". A null AdlRanking prints as nothing after
        /// its equals sign.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"GateIoFuturesPositionMessage");
            sb.Append($" {{ ");

            // The helper always returns true, so the space before the closing brace is always
            // added.
            if (ToString(sb))
                sb.Append(' ');

            sb.Append($"}}");

            return sb.ToString();
        }

        bool ToString(System.Text.StringBuilder sb)
        {
			// Throws InsufficientExecutionStackException when too little stack is left, instead of
			// letting the stack overflow.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append($"{nameof(Contract)} = {Contract}");
            sb.Append($", {nameof(AdlRanking)} = {AdlRanking}");
            sb.Append($", {nameof(CurrentLeverage)} = {CurrentLeverage}");
            sb.Append($", {nameof(CrossLeverage)} = {CrossLeverage}");
            sb.Append($", {nameof(MaxLeverage)} = {MaxLeverage}");
            sb.Append($", {nameof(RiskLimit)} = {RiskLimit}");
            
            return true;
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Two nulls, or the same instance, give true through ReferenceEquals. A null left with a
        /// non-null right gives false. Otherwise Equals decides, and it returns false for a null
        /// right.
        /// </summary>
        public static bool operator == (GateIoFuturesPositionMessage left, GateIoFuturesPositionMessage right)
        {
            return object.ReferenceEquals(left, right) || (((object)left! != null) && @left.Equals(right));
        }

        public static bool operator != (GateIoFuturesPositionMessage left, GateIoFuturesPositionMessage right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the type's hash and folds in each property in the same order as
                // Equals, multiplying by -1521134295 and adding. The unchecked block lets the
                // product wrap on overflow instead of throwing. Equal instances therefore hash
                // alike; for example, CrossLeverage 2.0 and 2.00 compare equal as decimals and
                // give the same hash.
                var hashCode = EqualityContract.GetHashCode();
                // The default string comparer gives 0 for a null Contract, so a Contract set to
                // null does not throw here.
                hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Contract!);
                hashCode = (hashCode * -1521134295) + EqualityComparer<byte?>.Default.GetHashCode(AdlRanking!);
                hashCode = (hashCode * -1521134295) + EqualityComparer<int>.Default.GetHashCode(CurrentLeverage);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(CrossLeverage);
                hashCode = (hashCode * -1521134295) + EqualityComparer<int>.Default.GetHashCode(MaxLeverage);
                hashCode = (hashCode * -1521134295) + EqualityComparer<int>.Default.GetHashCode(RiskLimit);
                return hashCode;
            }
        }

        public override bool Equals(object? obj)
        {
            // A null, or an object of another type, becomes null through as, and the typed Equals
            // then returns false.
            return Equals(obj as GateIoFuturesPositionMessage);
        }

        public bool Equals(GateIoFuturesPositionMessage? other)
        {
            // After the reference shortcut, compares property by property. EqualityContract is the
            // same for every instance of this sealed class, so that check never fails between two
            // of them.
            return object.ReferenceEquals(this, other) || ((other is not null) 
            && EqualityContract == other.EqualityContract
            && EqualityComparer<string>.Default.Equals(Contract, other.Contract)
            && EqualityComparer<byte?>.Default.Equals(AdlRanking, other.AdlRanking)
            && EqualityComparer<int>.Default.Equals(CurrentLeverage, other.CurrentLeverage)
            && EqualityComparer<decimal>.Default.Equals(CrossLeverage, other.CrossLeverage)
            && EqualityComparer<int>.Default.Equals(MaxLeverage, other.MaxLeverage)
            && EqualityComparer<int>.Default.Equals(RiskLimit, other.RiskLimit));
        }

        private Type EqualityContract
        { 
            get
            {
                return typeof(GateIoFuturesPositionMessage);
            }
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// Copies property by property. The Contract string is shared rather than duplicated, and
        /// because strings are immutable, changes to one instance cannot show in the other.
        /// </summary>
        public GateIoFuturesPositionMessage Clone()
        {
            return new GateIoFuturesPositionMessage(this);
        }

        private GateIoFuturesPositionMessage(GateIoFuturesPositionMessage original)
        {
			Contract = original.Contract;
            AdlRanking = original.AdlRanking;
            CurrentLeverage = original.CurrentLeverage;
            CrossLeverage = original.CrossLeverage;
            MaxLeverage = original.MaxLeverage;
            RiskLimit = original.RiskLimit;
		}

		/// <summary>
		/// Leaves Contract as an empty string, AdlRanking null and the numbers zero until the
		/// properties are set.
		/// </summary>
		public GateIoFuturesPositionMessage()
        {
        }

        #endregion
    }
}
