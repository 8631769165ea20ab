/*
 * Extends AsterOrderBookMessage with LastInStreamUpdateId, read from JSON key pu, and folds it
 * into the inherited printing, hashing and equality after the base members. It stays 0 when the
 * payload has no pu value, because the constructor sets nothing.
 */
using global::System;
using global::System.Collections;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using global::System.Threading.Tasks;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures
{
    internal sealed record AsterFuturesOrderBookMessage : AsterOrderBookMessage, global::System.IEquatable<AsterFuturesOrderBookMessage>
    {
        [global::System.Runtime.Serialization.DataMember(Name = @"pu")]
        public long LastInStreamUpdateId
        {
            get;
            set;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AsterFuturesOrderBookMessage");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append('}');

            return sb.ToString();
        }

        /// <summary>
        /// Puts ", " before the new member only if the base printed members, so the output never
        /// starts with a comma.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("LastInStreamUpdateId = ");
            builder.Append(LastInStreamUpdateId.ToString());
            return true;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the base record's hash with the id as hash * -1521134295 + idHash,
                // wrapping inside unchecked.
                int hash = base.GetHashCode();
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(LastInStreamUpdateId);
                return hash;
            }
        }

        /// <summary>
        /// The base record's Equals runs first on the inherited members and receives a null other
        /// before the id is read.
        /// </summary>
        public bool Equals(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesOrderBookMessage other)
        {
            return ReferenceEquals(this, other) ||
                (
                    base.Equals((global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.AsterOrderBookMessage)other) &&
                    global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(LastInStreamUpdateId, other.LastInStreamUpdateId) 
                );
        }

        /// <summary>
        /// Runs for with-expressions: the base constructor copies the inherited members, then the
        /// id is copied here.
        /// </summary>
        private AsterFuturesOrderBookMessage(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesOrderBookMessage original) : base(original)
        {
            AssemblyInitializer.EnsureInitialized();
            LastInStreamUpdateId = original.LastInStreamUpdateId;
        }

        public AsterFuturesOrderBookMessage()
        {
            AssemblyInitializer.EnsureInitialized();
        }

    }
}
