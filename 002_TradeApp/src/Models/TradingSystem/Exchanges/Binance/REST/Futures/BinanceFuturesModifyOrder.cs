/*
 * Extends the order record with the "code" and "msg" fields of a modify-order response. Text form,
 * hash and equality each call the base record's version first, then add these two members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures
{
    internal sealed record BinanceFuturesModifyOrder : BinanceFuturesOrder
    {
        /// <summary>
        /// Code.
        /// </summary>
        [DataMember(Name = "code")]
        public int Code { get; set; }


        /// <summary>
        /// Message.
        /// </summary>
        [DataMember(Name = "msg")]
        public string Message { get; set; }

        public override string ToString()
        {
            var str = new System.Text.StringBuilder();
            _ = str.Append("BinanceFuturesModifyOrder");
            _ = str.Append(" { ");
            if (PrintMembers(str))
                _ = str.Append(' ');

            _ = str.Append('}');
            return str.ToString();
        }

        protected override bool PrintMembers(System.Text.StringBuilder builder)
        {
            // Adds a separator only when the base part wrote something, so the text never starts
            // with a stray comma.
            if (base.PrintMembers(builder))
                builder.Append(", ");

            builder.Append("Code = ");
            builder.Append(this.Code.ToString());
            builder.Append(", Message = ");
            builder.Append(this.Message);
            return true;
        }

        /// <summary>
        /// Starts from the base hash, then folds in Code and Message with the same multiplier.
        /// </summary>
        public override int GetHashCode() => (base.GetHashCode() * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Code)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Message);

        /// <summary>
        /// Returns true for the same reference. Otherwise both the base part and Code and Message
        /// must match.
        /// </summary>
        public bool Equals(BinanceFuturesModifyOrder other) => (object)this == (object)other || base.Equals((BinanceFuturesOrder)other) && EqualityComparer<int>.Default.Equals(this.Code, other.Code) && EqualityComparer<string>.Default.Equals(this.Message, other.Message);

        /// <summary>
        /// The base constructor copies the inherited state before the two fields here are copied.
        /// </summary>
        private BinanceFuturesModifyOrder(BinanceFuturesModifyOrder original) : base(original)
        {
            this.Code = original.Code;
            this.Message = original.Message;
        }

        public BinanceFuturesModifyOrder()
        {
            // Message starts empty rather than null, and Code starts at 0.
            this.Message = string.Empty;
        }
    }
}
