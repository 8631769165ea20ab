/*
 * Wraps the account payload found under JSON key a inside a record derived from
 * AsterSocketMessage, adding UpdateData to the inherited equality, hashing and printing. Each
 * override calls the base record first and then folds in UpdateData, so the inherited members
 * always come first.
 */
using global::System;
using global::System.Collections;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using global::System.Threading.Tasks;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures
{
    internal sealed record AsterFuturesAccountMessage : AsterSocketMessage, global::System.IEquatable<AsterFuturesAccountMessage>
    {
        private AsterFuturesAccountDataMessage _updateData;
        [global::System.Runtime.Serialization.DataMember(Name = @"a")]
        public AsterFuturesAccountDataMessage UpdateData
        {
            get { return _updateData; }
            set { _updateData = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AsterFuturesAccountMessage");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append('}');

            return sb.ToString();
        }

        /// <summary>
        /// Adds ", " only when the base printed something, so the output never has a leading comma.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("UpdateData = ");
            builder.Append((object)UpdateData);
            return true;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the base record's hash and adds UpdateData as hash * -1521134295 +
                // its hash, wrapping inside unchecked.
                int hash = base.GetHashCode();
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<AsterFuturesAccountDataMessage>.Default.GetHashCode(_updateData);
                return hash;
            }
        }

        /// <summary>
        /// The base record's Equals compares the inherited members before UpdateData, and a null
        /// other reaches that call first. UpdateData then compares its arrays by reference.
        /// </summary>
        public bool Equals(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountMessage other)
        {
            return ReferenceEquals(this, other) ||
                (
                    base.Equals((global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.AsterSocketMessage)other) &&
                    global::System.Collections.Generic.EqualityComparer<AsterFuturesAccountDataMessage>.Default.Equals(_updateData, other._updateData) 
                );
        }

        /// <summary>
        /// Used by with-expressions; the new record shares the same UpdateData object rather than
        /// copying it.
        /// </summary>
        private AsterFuturesAccountMessage(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountMessage original) : base(original)
        {
            AssemblyInitializer.EnsureInitialized();
            this._updateData = original._updateData;
        }

        /// <summary>
        /// UpdateData starts as an empty data message, so it is non-null until it is replaced.
        /// </summary>
        public AsterFuturesAccountMessage()
        {
            AssemblyInitializer.EnsureInitialized();
            this._updateData = new AsterFuturesAccountDataMessage();
        }

    }
}
