/*
 * Carries the balances (key B) and positions (key P) of one account update as two arrays, with
 * equality, a copy and ToString. Both arrays start empty rather than null, so a payload that lacks
 * a key still leaves an array to iterate. Equality and hashing use the default comparer for
 * arrays, which is reference identity. Two instances parsed from identical JSON hold different
 * arrays and compare unequal, while a clone compares equal to its source because it shares them.
 */
using global::System;
using global::System.Collections;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using global::System.Threading.Tasks;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures
{
    internal sealed class AsterFuturesAccountDataMessage : global::System.IEquatable<AsterFuturesAccountDataMessage>
    {
        /// <summary>
        /// Clone shares this array rather than copying it, so a change to an element made through
        /// one instance shows in the other.
        /// </summary>
        private AsterFuturesAssetMessage[] _balances;
        [global::System.Runtime.Serialization.DataMember(Name = @"B")]
        public AsterFuturesAssetMessage[] Balances
        {
            get { return _balances; }
            set { _balances = value; }
        }

        private AsterFuturesPositionMessage[] _positions;
        [global::System.Runtime.Serialization.DataMember(Name = @"P")]
        public AsterFuturesPositionMessage[] Positions
        {
            get { return _positions; }
            set { _positions = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AsterFuturesAccountDataMessage");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append('}');

            return sb.ToString();
        }

        /// <summary>
        /// Arrays have no element-aware ToString, so this prints the array's type name for each
        /// member, and nothing for a null array.
        /// </summary>
        private bool PrintMembers(StringBuilder sb)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            sb.Append("Balances = ");
            sb.Append((object)Balances);
            sb.Append(", Positions = ");
            sb.Append((object)Positions);
            return true;
        }
        public static bool operator != (AsterFuturesAccountDataMessage left, AsterFuturesAccountDataMessage right) { return !(left == right); }
        public static bool operator == (AsterFuturesAccountDataMessage left, AsterFuturesAccountDataMessage right) { return ReferenceEquals(left, right) || (!(left is null) && left.Equals(right)); }

        private global::System.Type EqualityContract
        {
            get { return typeof(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage); }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract);
                // Array hashes come from identity, so the result changes when either array is
                // replaced, even by one with equal contents.
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<AsterFuturesAssetMessage[]>.Default.GetHashCode(_balances);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<AsterFuturesPositionMessage[]>.Default.GetHashCode(_positions);
                return hash;
            }
        }

        /// <summary>
        /// An object of another type becomes null through the as cast and compares unequal.
        /// </summary>
        public override bool Equals(object obj) { return Equals(obj as global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage); }
        public bool Equals(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage other)
        {
            return ReferenceEquals(this, other) ||
                (
                    (!(other is null)) &&
                    this.EqualityContract == other.EqualityContract &&
                    global::System.Collections.Generic.EqualityComparer<AsterFuturesAssetMessage[]>.Default.Equals(_balances, other._balances) &&
                    global::System.Collections.Generic.EqualityComparer<AsterFuturesPositionMessage[]>.Default.Equals(_positions, other._positions) 
                );
        }

        public global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage Clone() { return new global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage(this); }

        /// <summary>
        /// Assigns both array references, so the clone and the original hold the same two arrays.
        /// </summary>
        private AsterFuturesAccountDataMessage(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAccountDataMessage original)
        {
            AssemblyInitializer.EnsureInitialized();
            this._balances = original._balances;
            this._positions = original._positions;
        }

        /// <summary>
        /// Array.Empty returns one shared zero-length instance per element type, so all
        /// default-built messages hold the same two arrays and compare equal.
        /// </summary>
        public AsterFuturesAccountDataMessage()
        {
            AssemblyInitializer.EnsureInitialized();
            this._balances = global::System.Array.Empty<AsterFuturesAssetMessage>();
            this._positions = global::System.Array.Empty<AsterFuturesPositionMessage>();
        }
    }
}
