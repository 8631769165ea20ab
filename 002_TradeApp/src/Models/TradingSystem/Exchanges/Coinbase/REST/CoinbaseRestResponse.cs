/*
 * Models a reply body with a numeric "code" and a text "msg", and supplies value equality,
 * hashing, a readable ToString and Clone over those two properties.
 */
#pragma warning disable 1591

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST
{
    using System;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using SpanJson;


    /// <summary>
    /// Full response of successfull REST request
    /// </summary>
    internal sealed class CoinbaseRestResponse : IEquatable<CoinbaseRestResponse>
    {
        /// <summary>
        /// Return code (0 mean no errors)
        /// </summary>
        [DataMember(Name = "code")]
        public Int32 Code { get; set; }

        /// <summary>
        /// Additional message for a return code
        /// </summary>
        [DataMember(Name = "msg")]
        public String Message { get; set; }


        #region Equality members

        public override String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CoinbaseRestResponse");
            sb.Append(" { ");
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append("Code = ");
            builder.Append(this.Code.ToString());
            builder.Append(", Message = ");
            // A null message appends nothing, so Code = 5 with no message prints
            // "CoinbaseRestResponse { Code = 5, Message =  }", with two spaces before the brace.
            builder.Append(this.Message);
            return true;
        }

        public static Boolean operator !=(CoinbaseRestResponse left, CoinbaseRestResponse right) { return !(left == right); }
        public static Boolean operator ==(CoinbaseRestResponse left, CoinbaseRestResponse right) { return ReferenceEquals(left, right) || (left is { } && left.Equals(right)); }
        /// <summary>
        /// Combines the type hash with Code and then Message, using the same multiply-and-add step
        /// as the other response types; a null message contributes 0.
        /// </summary>
        public override Int32 GetHashCode() { return (EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<Int32>.Default.GetHashCode(this.Code)) * -1521134295 + EqualityComparer<String>.Default.GetHashCode(this.Message); }
        public override Boolean Equals(Object obj) { return this.Equals(obj as CoinbaseRestResponse); }
        /// <summary>
        /// Two responses are equal only when both the code and the message match, with the messages
        /// compared ordinally and case-sensitively and null equal to null.
        /// </summary>
        public Boolean Equals(CoinbaseRestResponse other) { return ReferenceEquals(this, other) || (!(other is null) && this.EqualityContract == other.EqualityContract && EqualityComparer<Int32>.Default.Equals(this.Code, other.Code) && EqualityComparer<String>.Default.Equals(this.Message, other.Message)); }

        public CoinbaseRestResponse Clone()
        {
            // Both properties are an Int32 and an immutable string, so setting either one on the
            // copy leaves the original unchanged.
            return new CoinbaseRestResponse(this);
        }

        private Type EqualityContract => typeof(CoinbaseRestResponse);

        private CoinbaseRestResponse(CoinbaseRestResponse original)
        {
            this.Code = original.Code;
            this.Message = original.Message;
        }

        public CoinbaseRestResponse()
        {
        }

        #endregion
    }
}

#pragma warning restore 1591
