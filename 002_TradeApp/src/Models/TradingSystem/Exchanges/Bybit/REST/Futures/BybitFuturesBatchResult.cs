/*
 * Carries the integer and the text read from the JSON keys code and msg. Instances compare, hash
 * and print by value over their type and both fields. Clone makes a new object holding the same
 * values.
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
    public sealed class BybitFuturesBatchResult : IEquatable<BybitFuturesBatchResult>
    {
        /// <summary>
        /// This always names this sealed type, so Equals in practice compares only Code and
        /// Message.
        /// </summary>
        private Type EqualityContract => typeof(BybitFuturesBatchResult);

        [DataMember(Name = "code")]
        public int Code { get; set; }

        [DataMember(Name = "msg")]
        public string Message { get; set; }

        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BybitFuturesBatchResult");
            stringBuilder.Append(" { ");
            // With Code 0 and Message OK, the output is BybitFuturesBatchResult { Code = 0,
            // Message = OK }. A space always comes before the brace, because PrintMembers returns
            // true.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Code = ");
            // Code is formatted explicitly. Message is cast to object below, so a null Message
            // prints as nothing.
            builder.Append(this.Code.ToString());
            builder.Append(", Message = ");
            builder.Append((object)this.Message);
            return true;
        }

        public static Boolean operator !=(BybitFuturesBatchResult left, BybitFuturesBatchResult right) => !(left == right);

        /// <summary>
        /// Two nulls are equal, a null left side is never equal to a non-null right side, and all
        /// other cases go to Equals.
        /// </summary>
        public static Boolean operator ==(BybitFuturesBatchResult left, BybitFuturesBatchResult right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        /// <summary>
        /// The hash folds type, Code and Message by multiply and add. Instances that are equal
        /// under Equals hash alike, and a null Message adds 0.
        /// </summary>
        public override Int32 GetHashCode() => (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.Code)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Message);

        public override Boolean Equals(Object obj) => Equals(obj as BybitFuturesBatchResult);

        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so a Message of "OK" differs
        /// from "ok" even when the codes match.
        /// </summary>
        public Boolean Equals(BybitFuturesBatchResult other) => ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(this.Code, other.Code) && EqualityComparer<string>.Default.Equals(this.Message, other.Message));

        public BybitFuturesBatchResult Clone() => new BybitFuturesBatchResult(this);

        private BybitFuturesBatchResult(BybitFuturesBatchResult original)
        {
            this.Code = original.Code;
            this.Message = original.Message;
        }

        /// <summary>
        /// Code starts at 0 and Message starts empty until assigned.
        /// </summary>
        public BybitFuturesBatchResult()
        {
            this.Message = String.Empty;
        }
    }
}
