/*
 * Holds one futures trade from a Gate.io socket message: when it was created, the contract, the
 * size and the price. Each property takes its JSON key from its DataMember name and is read
 * through the converter named on its attribute. Equality and hashing work on these four
 * properties, ToString lists them, and Clone copies them into a new instance through a private
 * copy constructor.
 */
using System.Runtime.Serialization;
using SpanJson;

using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Futures
{

    internal sealed class GateIoFuturesTradeMessage : IEquatable<GateIoFuturesTradeMessage>
    {
        /// <summary>
        /// Trade time
        /// </summary>
        [DataMember(Name = "create_time_ms")]
        [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
        
        public DateTime CreateTime
        {
			get;
			set;
		}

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
        /// Trade volume
        /// </summary>
        [DataMember(Name = "size")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Quantity
        {
			get;
			set;
		}

        /// <summary>
        /// Trade price
        /// </summary>
        [DataMember(Name = "price")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Price
        {
			get;
			set;
		}

        #region Object

        /// <summary>
        /// Produces text like "GateIoFuturesTradeMessage { CreateTime = ..., Contract = X, Quantity
        /// = 2, Price = 100.5 }". CreateTime is formatted with the current culture.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"GateIoFuturesTradeMessage");
            sb.Append($" {{ ");

            // The helper always reports true, adding the space before "}".
            if (ToString(sb))
                sb.Append(' ');

            sb.Append($"}}");

            return sb.ToString();
        }

        bool ToString(System.Text.StringBuilder sb)
        {
			// Throws InsufficientExecutionStackException if too little stack remains.
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			sb.Append($"{nameof(CreateTime)} = {CreateTime}");
            sb.Append($", {nameof(Contract)} = {Contract}");
            sb.Append($", {nameof(Quantity)} = {Quantity}");
            sb.Append($", {nameof(Price)} = {Price}");
            
            return true;
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Same reference or two nulls gives true, and a null left alone gives false. Otherwise the
        /// typed Equals compares fields.
        /// </summary>
        public static bool operator == (GateIoFuturesTradeMessage left, GateIoFuturesTradeMessage right)
        {
            return object.ReferenceEquals(left, right) || (((object)left! != null) && @left.Equals(right));
        }

        public static bool operator != (GateIoFuturesTradeMessage left, GateIoFuturesTradeMessage right)
        {
            return !(left == right);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the type's hash with each property's hash by multiply-and-add with
                // -1521134295, wrapping on overflow. The order matches Equals, so equal trades
                // hash alike.
                var hashCode = EqualityContract.GetHashCode();
                hashCode = (hashCode * -1521134295) + EqualityComparer<DateTime>.Default.GetHashCode(CreateTime);
                hashCode = (hashCode * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Contract!);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(Quantity);
                hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(Price);
                return hashCode;
            }
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as GateIoFuturesTradeMessage);
        }

        public bool Equals(GateIoFuturesTradeMessage? other)
        {
            // DateTime equality compares ticks only, so two CreateTime values with equal ticks but
            // different Kind still count as equal. Quantity and Price compare by decimal value,
            // not by scale.
            return object.ReferenceEquals(this, other) || ((other is not null) 
            && EqualityContract == other.EqualityContract
            && EqualityComparer<DateTime>.Default.Equals(CreateTime, other.CreateTime)
            && EqualityComparer<string>.Default.Equals(Contract, other.Contract)
            && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity)
            && EqualityComparer<decimal>.Default.Equals(Price, other.Price));
        }

        private Type EqualityContract
        { 
            get
            {
                return typeof(GateIoFuturesTradeMessage);
            }
        }

        #endregion

        #region ICloneable

        /// <summary>
        /// The new instance shares the Contract string and copies the DateTime and decimals.
        /// </summary>
        public GateIoFuturesTradeMessage Clone()
        {
            return new GateIoFuturesTradeMessage(this);
        }

        private GateIoFuturesTradeMessage(GateIoFuturesTradeMessage original)
        {
			CreateTime = original.CreateTime;
            Contract = original.Contract;
            Quantity = original.Quantity;
            Price = original.Price;
		}

		/// <summary>
		/// CreateTime starts at DateTime's default, Contract empty, and Quantity and Price zero.
		/// </summary>
		public GateIoFuturesTradeMessage()
        {
        }

        #endregion
    }
}
