/*
 * Models the initial order of a futures trigger order as a data contract with the JSON names
 * contract, amount, size, price and text, and attaches SpanJson converters to the string and
 * decimal members. Value equality compares all five properties after an exact-type check, and
 * GetHashCode mixes the same five, so equal instances hash alike. Clone goes through a private
 * copy constructor that copies each property. The public constructor only sets Contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures
{
    /// <summary>
    /// Shares the IGateIoFuturesTriggerOrderInitial interface with
    /// GateIoFuturesTriggerOrderInitialSocket, which has the same five properties.
    /// </summary>
    [DataContract(Name = "GateIoFuturesTriggerOrderInitialRest")]
    internal sealed class GateIoFuturesTriggerOrderInitialRest : IGateIoFuturesTriggerOrderInitial, IEquatable<GateIoFuturesTriggerOrderInitialRest>
    {
        /// <summary>
        /// Read and written through SpanStringPoolConverter rather than SpanJson's default string
        /// handling.
        /// </summary>
        [DataMember(Name="contract")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Contract { get; set; }

        /// <summary>
        /// The decimal quantity travels as amount while the int Quantity below travels as size, so
        /// both quantities appear side by side in the payload.
        /// </summary>
        [DataMember(Name="amount")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal QuantityDecimal { get; set; }

        [DataMember(Name="size")]
        public int Quantity { get; set; }

        /// <summary>
        /// Nullable, so an absent price stays null; ToString then prints nothing after "Price = ".
        /// </summary>
        [DataMember(Name="price")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? Price { get; set; }

        /// <summary>
        /// Uses default string handling, unlike Contract.
        /// </summary>
        [DataMember(Name="text")]
        public string Text { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GateIoFuturesTriggerOrderInitialRest").Append(" { ");
            // ToStringInternal always returns true, so the trailing space is always added; e.g.
            // Contract BTC_USDT, amount 1.5, size 2, no price and null text give
            // "GateIoFuturesTriggerOrderInitialRest { Contract = BTC_USDT, QuantityDecimal = 1.5,
            // Quantity = 2, Price = , Text =  }".
            if (ToStringInternal(sb))
            {
                sb.Append(' ');
            }
            sb.Append("}");
            return sb.ToString();
        }

        bool ToStringInternal(StringBuilder sb)
        {
            // Throws InsufficientExecutionStackException when the thread's stack is nearly
            // exhausted, rather than letting a deep call chain overflow it.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            sb.Append("Contract = ").Append(Contract).Append(", ");
            sb.Append("QuantityDecimal = ").Append(QuantityDecimal).Append(", ");
            sb.Append("Quantity = ").Append(Quantity).Append(", ");
            sb.Append("Price = ").Append(Price).Append(", ");
            sb.Append("Text = ").Append(Text);
            return true;
        }

        /// <summary>
        /// Returns true if objects are equal
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns>Boolean</returns>
        public static bool operator ==(GateIoFuturesTriggerOrderInitialRest left, GateIoFuturesTriggerOrderInitialRest right)
        {
            // Covers both operands being null as well as the same instance, so null == null is
            // true.
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            // Exactly one side is null here, so the operands are unequal, and this check keeps
            // left.Equals from being called on null.
            if (left is null || right is null)
            {
                return false;
            }
            return left.Equals(right);
        }

        /// <summary>
        /// Returns true if objects are not equal
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns>Boolean</returns>
        public static bool operator !=(GateIoFuturesTriggerOrderInitialRest left, GateIoFuturesTriggerOrderInitialRest right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
                // Seeds the hash with the exact type, matching the EqualityContract check in
                // Equals.
                var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
                    // Each step multiplies by a fixed constant and adds the next field's hash, and
                    // the product can leave int range and wrap in C#'s default unchecked context;
                    // a null Contract or Text hashes to 0 through the default comparer.
                    hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Contract);
                    // Numerically equal decimals such as 1.0 and 1.00 hash alike, and
                    // decimal.Equals also treats them as equal, which keeps hashing consistent
                    // with Equals.
                    hashCode = hashCode * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(QuantityDecimal);
                    hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Quantity);
                    hashCode = hashCode * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(Price);
                    hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Text);
                return hashCode;
        }

        /// <summary>
        /// Returns true if the object is equal to the current one
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>Boolean</returns>
        public override bool Equals(object? obj)
        {
            // The as cast yields null for a null or differently typed object, and the typed Equals
            // returns false for null.
            return Equals(obj as GateIoFuturesTriggerOrderInitialRest);
        }

        /// <summary>
        /// Returns true if GateIoFuturesTriggerOrderInitialRest instances are equal
        /// </summary>
        /// <param name="other"></param>
        /// <returns>Boolean</returns>
        public bool Equals(GateIoFuturesTriggerOrderInitialRest? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (EqualityContract != other.EqualityContract)
            {
                return false;
            }

            // string.Equals is ordinal and treats two nulls as equal; Nullable.Equals is true when
            // both prices are null or both hold equal values.
            return 
                string.Equals(Contract, other.Contract) && 
                decimal.Equals(QuantityDecimal, other.QuantityDecimal) && 
                int.Equals(Quantity, other.Quantity) && 
                Nullable.Equals(Price, other.Price) && 
                string.Equals(Text, other.Text);
        }

        private Type EqualityContract => typeof(GateIoFuturesTriggerOrderInitialRest);
        public GateIoFuturesTriggerOrderInitialRest Clone()
        {
            return new GateIoFuturesTriggerOrderInitialRest(this);
        }

        /// <summary>
        /// Copies the five values directly without running the public constructor, so a null
        /// Contract on the original stays null in the copy; strings are immutable, so sharing their
        /// references links no later edits.
        /// </summary>
        private GateIoFuturesTriggerOrderInitialRest(GateIoFuturesTriggerOrderInitialRest original)
        {
            Contract = original.Contract;
            QuantityDecimal = original.QuantityDecimal;
            Quantity = original.Quantity;
            Price = original.Price;
            Text = original.Text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GateIoFuturesTriggerOrderInitialRest" /> class.
        /// </summary>
        public GateIoFuturesTriggerOrderInitialRest()
        {
            // Only Contract gets a non-null start value; Text and Price stay null and both
            // quantities 0 until set or deserialized.
            Contract = string.Empty;
        }
    }
}
