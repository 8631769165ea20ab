using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures
{
    /// <summary>
    /// Trigger condition: Price is the trigger price and Rule the comparison, with 1 for &gt;= and
    /// 2 for &lt;= as the notes below say. A new instance has Rule 0 and a null Price until they
    /// are set.
    /// </summary>
    [DataContract(Name = "GateIoFuturesTriggerOrderTrigger")]
    internal sealed class GateIoFuturesTriggerOrderTrigger : IEquatable<GateIoFuturesTriggerOrderTrigger>
    {
        /// <summary>
        /// 触发价格
        /// </summary>
        /// <value>触发价格</value>
        [DataMember(Name="price")]
        [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
        public decimal? Price { get; set; }

        /// <summary>
        /// （1）&gt;= 大于等于
        /// （2）&lt;= 小于等于
        /// </summary>
        [DataMember(Name="rule")]
        public int Rule { get; set; }

        /// <summary>
        /// Returns the string presentation of the object
        /// </summary>
        /// <returns>String presentation of the object</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GateIoFuturesTriggerOrderTrigger").Append(" { ");
            // ToStringInternal always returns true, so a space always precedes the closing brace.
            if (ToStringInternal(sb))
            {
                sb.Append(' ');
            }
            sb.Append("}");
            return sb.ToString();
        }

        bool ToStringInternal(StringBuilder sb)
        {
            // Throws InsufficientExecutionStackException when the stack runs low, instead of
            // overflowing it.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            // A null Price appends nothing, giving "Price = , Rule = 1". Rule prints as its
            // number.
            sb.Append("Price = ").Append(Price).Append(", ");
            sb.Append("Rule = ").Append(Rule);
            return true;
        }

        /// <summary>
        /// Returns true if objects are equal
        /// </summary>
        /// <param name="left"></param>
        /// <param name="right"></param>
        /// <returns>Boolean</returns>
        public static bool operator ==(GateIoFuturesTriggerOrderTrigger left, GateIoFuturesTriggerOrderTrigger right)
        {
            // Both null is the same reference and yields true; this must stay ahead of the null
            // test.
            if (ReferenceEquals(left, right))
            {
                return true;
            }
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
        public static bool operator !=(GateIoFuturesTriggerOrderTrigger left, GateIoFuturesTriggerOrderTrigger right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
                // Relies on wrapping int overflow in the default unchecked context. Decimal hashes
                // by value, so 2.5 and 2.50 agree, as Equals requires.
                var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
                    hashCode = hashCode * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(Price);
                    hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Rule);
                return hashCode;
        }

        /// <summary>
        /// Returns true if the object is equal to the current one
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>Boolean</returns>
        public override bool Equals(object? obj)
        {
            return Equals(obj as GateIoFuturesTriggerOrderTrigger);
        }

        /// <summary>
        /// Returns true if GateIoFuturesTriggerOrderTrigger instances are equal
        /// </summary>
        /// <param name="other"></param>
        /// <returns>Boolean</returns>
        public bool Equals(GateIoFuturesTriggerOrderTrigger? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Always passes here: the class is sealed and other is already this type.
            if (EqualityContract != other.EqualityContract)
            {
                return false;
            }

            // Nullable.Equals treats two nulls as equal and null against a value as unequal. 2.50
            // equals 2.5.
            return 
                Nullable.Equals(Price, other.Price) && 
                int.Equals(Rule, other.Rule);
        }

        private Type EqualityContract => typeof(GateIoFuturesTriggerOrderTrigger);
        public GateIoFuturesTriggerOrderTrigger Clone()
        {
            return new GateIoFuturesTriggerOrderTrigger(this);
        }

        /// <summary>
        /// Copies both value-type fields, so the clone shares nothing with the original.
        /// </summary>
        private GateIoFuturesTriggerOrderTrigger(GateIoFuturesTriggerOrderTrigger original)
        {
            Price = original.Price;
            Rule = original.Rule;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GateIoFuturesTriggerOrderTrigger" /> class.
        /// </summary>
        public GateIoFuturesTriggerOrderTrigger()
        {
        }
    }
}
