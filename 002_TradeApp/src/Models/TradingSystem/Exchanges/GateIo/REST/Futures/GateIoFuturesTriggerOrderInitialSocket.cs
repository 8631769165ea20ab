/*
 * Holds the same five order values as GateIoFuturesTriggerOrderInitialRest, but maps the decimal
 * quantity to the JSON name size and gives the int Quantity no DataMember attribute. Equality,
 * hashing, ToString and Clone follow the same pattern as that class. Each of them covers all five
 * properties, with an exact-type check in Equals.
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
    /// Implements the same IGateIoFuturesTriggerOrderInitial interface as the Rest class, so code
    /// typed on that interface can hold either.
    /// </summary>
    [DataContract(Name = "GateIoFuturesTriggerOrderInitialSocket")]
    internal sealed class GateIoFuturesTriggerOrderInitialSocket : IGateIoFuturesTriggerOrderInitial, IEquatable<GateIoFuturesTriggerOrderInitialSocket>
    {
        /// <summary>
        /// Read and written through SpanStringPoolConverter under the JSON name contract.
        /// </summary>
        [DataMember(Name="contract")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Contract { get; set; }

        /// <summary>
        /// Here the decimal quantity carries the JSON name size, which in the Rest class belongs to
        /// the int Quantity.
        /// </summary>
        [DataMember(Name="size")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal QuantityDecimal { get; set; }

        /// <summary>
        /// Has no DataMember attribute, yet Equals, GetHashCode, ToString and Clone still include
        /// it, so two objects holding the same JSON-named values can still differ here.
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Nullable, handled by SpanNullableDecimalConverter; a null price prints as nothing in
        /// ToString.
        /// </summary>
        [DataMember(Name="price")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? Price { get; set; }

        [DataMember(Name="text")]
        public string Text { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GateIoFuturesTriggerOrderInitialSocket").Append(" { ");
            // ToStringInternal always returns true, so output always ends in a space before the
            // closing brace, e.g. "GateIoFuturesTriggerOrderInitialSocket { Contract = ,
            // QuantityDecimal = 0, Quantity = 0, Price = , Text =  }" for a fresh instance.
            if (ToStringInternal(sb))
            {
                sb.Append(' ');
            }
            sb.Append("}");
            return sb.ToString();
        }

        bool ToStringInternal(StringBuilder sb)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack when
            // little stack space is left.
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
        public static bool operator ==(GateIoFuturesTriggerOrderInitialSocket left, GateIoFuturesTriggerOrderInitialSocket right)
        {
            // True for the same instance and for two nulls.
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            // Exactly one operand is null, so they differ, and left.Equals is never reached with a
            // null left.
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
        public static bool operator !=(GateIoFuturesTriggerOrderInitialSocket left, GateIoFuturesTriggerOrderInitialSocket right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
                // Starts from the exact type's hash, mirroring the EqualityContract comparison in
                // Equals.
                var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
                    // The multiply-and-add can overflow int and wraps in C#'s default unchecked
                    // context; null strings hash to 0.
                    hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Contract);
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
            // A null or differently typed object becomes null through the as cast, and the typed
            // Equals returns false for it.
            return Equals(obj as GateIoFuturesTriggerOrderInitialSocket);
        }

        /// <summary>
        /// Returns true if GateIoFuturesTriggerOrderInitialSocket instances are equal
        /// </summary>
        /// <param name="other"></param>
        /// <returns>Boolean</returns>
        public bool Equals(GateIoFuturesTriggerOrderInitialSocket? other)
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

            // Ordinal string comparison with null equal to null; the prices match when both are
            // null or both hold equal values.
            return 
                string.Equals(Contract, other.Contract) && 
                decimal.Equals(QuantityDecimal, other.QuantityDecimal) && 
                int.Equals(Quantity, other.Quantity) && 
                Nullable.Equals(Price, other.Price) && 
                string.Equals(Text, other.Text);
        }

        private Type EqualityContract => typeof(GateIoFuturesTriggerOrderInitialSocket);
        public GateIoFuturesTriggerOrderInitialSocket Clone()
        {
            return new GateIoFuturesTriggerOrderInitialSocket(this);
        }

        /// <summary>
        /// Copies every property value, including the unserialized Quantity, and skips the public
        /// constructor, so Contract keeps whatever the original holds.
        /// </summary>
        private GateIoFuturesTriggerOrderInitialSocket(GateIoFuturesTriggerOrderInitialSocket original)
        {
            Contract = original.Contract;
            QuantityDecimal = original.QuantityDecimal;
            Quantity = original.Quantity;
            Price = original.Price;
            Text = original.Text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GateIoFuturesTriggerOrderInitialSocket" /> class.
        /// </summary>
        public GateIoFuturesTriggerOrderInitialSocket()
        {
            // Only Contract is made non-null; Text and Price start null and both quantities start
            // at 0.
            Contract = string.Empty;
        }
    }
}
