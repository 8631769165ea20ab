/*
 * Holds two account figures, TotalBalance from accountValue and FrozenBalance from
 * totalMarginUsed, each read through SpanDecimalConverter. Equality, hashing and ToString cover
 * both figures. Because both are decimals, Clone yields a fully independent copy.
 */
using MessagePack;
using SpanJson;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures
{
    internal sealed class HyperliuqidBalancesInfo : IEquatable<HyperliuqidBalancesInfo>
    {
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "accountValue")]
        public decimal TotalBalance { get; set; }

        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "totalMarginUsed")]
        public decimal FrozenBalance { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliuqidBalancesInfo");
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
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            a.Append("TotalBalance = ");
            // decimal.ToString keeps the value's scale, so 100.50m prints as 100.50, and the
            // decimal separator follows the current culture.
            a.Append(this.TotalBalance.ToString());
            a.Append(", FrozenBalance = ");
            a.Append(this.FrozenBalance.ToString());

            return true;
        }

        public static bool operator !=(HyperliuqidBalancesInfo left, HyperliuqidBalancesInfo right) => !(left == right);

        /// <summary>
        /// Two nulls compare equal through the reference check; a null left operand against a
        /// non-null right gives false.
        /// </summary>
        public static bool operator ==(HyperliuqidBalancesInfo left, HyperliuqidBalancesInfo right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        /// <summary>
        /// Equal decimals hash alike even at different scales, so 5.0m and 5.00m give the same
        /// value, keeping the hash consistent with Equals.
        /// </summary>
        public override int GetHashCode() => (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliuqidBalancesInfo)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.TotalBalance)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.FrozenBalance);

        public override bool Equals(object obj) => this.Equals(obj as HyperliuqidBalancesInfo);

        /// <summary>
        /// The exact type check follows the null test; since the class is sealed, only
        /// HyperliuqidBalancesInfo instances can pass it.
        /// </summary>
        public bool Equals(HyperliuqidBalancesInfo other) => (object)this == (object)other || (object)other != null && typeof(HyperliuqidBalancesInfo) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.TotalBalance, other.TotalBalance) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.FrozenBalance, other.FrozenBalance);

        public HyperliuqidBalancesInfo Clone() => new HyperliuqidBalancesInfo(this);

        /// <summary>
        /// Both decimals are copied by value, so later changes to the clone leave the original
        /// untouched.
        /// </summary>
        private HyperliuqidBalancesInfo(HyperliuqidBalancesInfo original)
        {
            this.TotalBalance = original.TotalBalance;
            this.FrozenBalance = original.FrozenBalance;
        }

        public HyperliuqidBalancesInfo()
        {
        }
    }
}
