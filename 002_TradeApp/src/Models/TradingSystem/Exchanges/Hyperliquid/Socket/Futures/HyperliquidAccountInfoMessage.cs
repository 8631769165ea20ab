/*
 * Wraps one HyperliquidAccountInfo read from the clearinghouseState JSON key, adding value
 * equality, hashing, a text form and a shallow clone. Equality and hashing defer to the wrapped
 * object's own Equals and GetHashCode, so two messages match when their account snapshots match by
 * value.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures
{
    internal sealed class HyperliquidAccountInfoMessage : IEquatable<HyperliquidAccountInfoMessage>
    {
        [DataMember(Name = "clearinghouseState")]
        public HyperliquidAccountInfo AccountInfo { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliquidAccountInfoMessage");
            stringBuilder.Append(" { ");
            if (Stringify(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool Stringify(StringBuilder a)
        {
            // Guards the nested call into AccountInfo.ToString, which descends further into its
            // balances, by throwing before the stack runs out.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            a.Append("AccountInfo = ");
            // A null AccountInfo, as the parameterless constructor leaves it, appends nothing,
            // giving "HyperliquidAccountInfoMessage { AccountInfo =  }".
            a.Append((object)this.AccountInfo);

            return true;
        }

        public static bool operator !=(HyperliquidAccountInfoMessage left, HyperliquidAccountInfoMessage right) => !(left == right);

        /// <summary>
        /// The reference check makes two nulls equal; a null left operand with a non-null right
        /// yields false without calling Equals.
        /// </summary>
        public static bool operator ==(HyperliquidAccountInfoMessage left, HyperliquidAccountInfoMessage right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        /// <summary>
        /// Starts from the type's hash and adds AccountInfo's hash after one multiplication; a null
        /// AccountInfo contributes zero under the default comparer.
        /// </summary>
        public override int GetHashCode() => System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliquidAccountInfoMessage)) * -1521134295 + System.Collections.Generic.EqualityComparer<HyperliquidAccountInfo>.Default.GetHashCode(this.AccountInfo);

        public override bool Equals(object obj) => this.Equals(obj as HyperliquidAccountInfoMessage);

        public bool Equals(HyperliquidAccountInfoMessage other) => (object)this == (object)other || (object)other != null && typeof(HyperliquidAccountInfoMessage) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<HyperliquidAccountInfo>.Default.Equals(this.AccountInfo, other.AccountInfo);

        public HyperliquidAccountInfoMessage Clone() => new HyperliquidAccountInfoMessage(this);

        /// <summary>
        /// Copies the reference, so the clone and the original share one HyperliquidAccountInfo.
        /// </summary>
        private HyperliquidAccountInfoMessage(HyperliquidAccountInfoMessage original)
        {
            this.AccountInfo = original.AccountInfo;
        }

        public HyperliquidAccountInfoMessage()
        {
        }
    }
}
