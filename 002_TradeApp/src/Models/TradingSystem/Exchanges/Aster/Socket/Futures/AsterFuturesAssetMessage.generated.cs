/*
 * Holds one asset's wallet balance from an account update, read from the JSON keys a and wb
 * through the custom converters named on each property. Equality, hashing and the == operator all
 * compare the asset string and the balance, so two entries for the same asset with the same amount
 * are equal. Clone gives an independent copy, since the two fields are a string and a decimal.
 */
using global::System;
using global::System.Collections;
using global::System.Linq;
using global::System.Reflection;
using global::System.Text;
using global::System.Threading.Tasks;
using global::System.ComponentModel;
using global::SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures
{
    internal sealed class AsterFuturesAssetMessage : global::System.IEquatable<AsterFuturesAssetMessage>
    {
        /// <summary>
        /// The public constructor sets this to string.Empty; a null written later hashes to zero
        /// and prints as nothing.
        /// </summary>
        private string _asset;
        [global::SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
        [global::System.Runtime.Serialization.DataMember(Name = @"a")]
        public string Asset
        {
            get { return _asset; }
            set { _asset = value; }
        }

        /// <summary>
        /// Zero until set. A decimal keeps its scale, so 5.0 and 5.00 print differently yet compare
        /// and hash alike.
        /// </summary>
        private decimal _walletBalance;
        [global::SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDecimalConverter))]
        [global::System.Runtime.Serialization.DataMember(Name = @"wb")]
        public decimal WalletBalance
        {
            get { return _walletBalance; }
            set { _walletBalance = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("AsterFuturesAssetMessage");
            sb.Append(" { ");
            if (PrintMembers(sb))
            {
                sb.Append(' ');
            }
            sb.Append('}');

            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder sb)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack when
            // printing nests too deeply.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            sb.Append("Asset = ");
            sb.Append((object)Asset);
            sb.Append(", WalletBalance = ");
            sb.Append(WalletBalance.ToString());
            return true;
        }
        public static bool operator != (AsterFuturesAssetMessage left, AsterFuturesAssetMessage right) { return !(left == right); }
        /// <summary>
        /// Null on both sides is equal, and a null left against a non-null right is not; any other
        /// case goes to Equals, which rejects a null right.
        /// </summary>
        public static bool operator == (AsterFuturesAssetMessage left, AsterFuturesAssetMessage right) { return ReferenceEquals(left, right) || (!(left is null) && left.Equals(right)); }

        private global::System.Type EqualityContract
        {
            get { return typeof(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage); }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Starts from the type's hash and adds each field as hash * -1521134295 +
                // fieldHash, with wraparound allowed by unchecked.
                int hash = global::System.Collections.Generic.EqualityComparer<global::System.Type>.Default.GetHashCode(this.EqualityContract);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_asset);
                hash = hash * -1521134295 + global::System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(_walletBalance);
                return hash;
            }
        }

        /// <summary>
        /// Null, or an object of another type, becomes null through the as cast, making the result
        /// false.
        /// </summary>
        public override bool Equals(object obj) { return Equals(obj as global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage); }
        public bool Equals(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage other)
        {
            return ReferenceEquals(this, other) ||
                (
                    (!(other is null)) &&
                    this.EqualityContract == other.EqualityContract &&
                    global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_asset, other._asset) &&
                    global::System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(_walletBalance, other._walletBalance) 
                );
        }

        public global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage Clone() { return new global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage(this); }

        private AsterFuturesAssetMessage(global::TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures.AsterFuturesAssetMessage original)
        {
            AssemblyInitializer.EnsureInitialized();
            this._asset = original._asset;
            this._walletBalance = original._walletBalance;
        }

        /// <summary>
        /// WalletBalance stays zero; AssemblyInitializer.EnsureInitialized runs before the asset
        /// string is set.
        /// </summary>
        public AsterFuturesAssetMessage()
        {
            AssemblyInitializer.EnsureInitialized();
            this._asset = string.Empty;
        }
    }
}
