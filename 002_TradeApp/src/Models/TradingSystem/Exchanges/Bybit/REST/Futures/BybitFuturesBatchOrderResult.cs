/*
 * Holds the two identifiers read from the JSON keys orderId and orderLinkId. Two instances are
 * equal when their type and both strings match, and they hash alike under the same rule. ToString
 * prints both values on one line, and Clone returns a new instance holding the same two strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures
{
    internal sealed class BybitFuturesBatchOrderResult : IEquatable<BybitFuturesBatchOrderResult>
    {
        /// <summary>
        /// Equals checks this type before any field. Because the class is sealed, it is the same
        /// for every instance of this class, so in practice only the two strings decide equality.
        /// </summary>
        private Type EqualityContract => typeof(BybitFuturesBatchOrderResult);

        [DataMember(Name = "orderId")]
        public string OrderID { get; set; }

        [DataMember(Name = "orderLinkId")]
        public string ClientOrderID { get; set; }

        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BybitFuturesBatchOrderResult");
            stringBuilder.Append(" { ");
            // PrintMembers always returns true, so a space always comes before the closing brace,
            // giving for example BybitFuturesBatchOrderResult { OrderID = 42, ClientOrderID = a1
            // }.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            // This throws InsufficientExecutionStackException when little stack remains, so a deep
            // call chain fails cleanly rather than overflowing.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("OrderID = ");
            // Appending as object means a null value adds nothing, so a null ClientOrderID prints
            // as "ClientOrderID = " followed by nothing.
            builder.Append((object)this.OrderID);
            builder.Append(", ClientOrderID = ");
            builder.Append((object)this.ClientOrderID);
            return true;
        }

        public static Boolean operator !=(BybitFuturesBatchOrderResult left, BybitFuturesBatchOrderResult right) => !(left == right);

        /// <summary>
        /// If both sides are null, ReferenceEquals returns true. If only the left side is null, the
        /// result is false. Otherwise the check is handed to Equals.
        /// </summary>
        public static Boolean operator ==(BybitFuturesBatchOrderResult left, BybitFuturesBatchOrderResult right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        /// <summary>
        /// The type hash and each string hash are folded in by multiply and add, in the same order
        /// as Equals compares them. A null string adds 0, so equal instances always give equal
        /// hashes.
        /// </summary>
        public override Int32 GetHashCode() => (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.OrderID)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.ClientOrderID);

        public override Boolean Equals(Object obj) => Equals(obj as BybitFuturesBatchOrderResult);

        public Boolean Equals(BybitFuturesBatchOrderResult other) => ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.OrderID, other.OrderID) && EqualityComparer<string>.Default.Equals(this.ClientOrderID, other.ClientOrderID));

        public BybitFuturesBatchOrderResult Clone() => new BybitFuturesBatchOrderResult(this);

        /// <summary>
        /// The new instance shares the same string instances as the original.
        /// </summary>
        private BybitFuturesBatchOrderResult(BybitFuturesBatchOrderResult original)
        {
            this.OrderID = original.OrderID;
            this.ClientOrderID = original.ClientOrderID;
        }

        /// <summary>
        /// OrderID starts empty, while ClientOrderID stays null until something assigns it.
        /// </summary>
        public BybitFuturesBatchOrderResult()
        {
            this.OrderID = String.Empty;
        }
    }
}
