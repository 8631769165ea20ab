using MessagePack;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures
{
    /// <summary>
    /// Wraps one HyperliuqidPositionData under the position JSON key, and arrays of these wrappers
    /// form HyperliquidAccountInfo.Positions. Equality and hashing defer to the wrapped position,
    /// so two wrappers match when their positions match by value.
    /// </summary>
    internal sealed class HyperliuqidPositionsInfo : IEquatable<HyperliuqidPositionsInfo>
    {
        [DataMember(Name = "position")]
        public HyperliuqidPositionData PositionData { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliuqidPositionsInfo");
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
            // Guards the call into PositionData.ToString, which itself descends into the leverage
            // object.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            a.Append("PositionData = ");
            a.Append((object)this.PositionData);

            return true;
        }

        public static bool operator !=(HyperliuqidPositionsInfo left, HyperliuqidPositionsInfo right) => !(left == right);

        public static bool operator ==(HyperliuqidPositionsInfo left, HyperliuqidPositionsInfo right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        /// <summary>
        /// The type's hash times the constant, plus the position's hash; a null PositionData
        /// contributes zero.
        /// </summary>
        public override int GetHashCode() => System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliuqidPositionsInfo)) * -1521134295 + System.Collections.Generic.EqualityComparer<HyperliuqidPositionData>.Default.GetHashCode(this.PositionData);

        public override bool Equals(object obj) => this.Equals(obj as HyperliuqidPositionsInfo);

        /// <summary>
        /// Two wrappers whose PositionData are both null count as equal, because the default
        /// comparer treats two nulls as equal.
        /// </summary>
        public bool Equals(HyperliuqidPositionsInfo other) => (object)this == (object)other || (object)other != null && typeof(HyperliuqidPositionsInfo) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<HyperliuqidPositionData>.Default.Equals(this.PositionData, other.PositionData);

        public HyperliuqidPositionsInfo Clone() => new HyperliuqidPositionsInfo(this);

        /// <summary>
        /// The clone shares the PositionData object with the original instead of copying it.
        /// </summary>
        private HyperliuqidPositionsInfo(HyperliuqidPositionsInfo original)
        {
            this.PositionData = original.PositionData;
        }

        /// <summary>
        /// Leaves PositionData null until it is assigned.
        /// </summary>
        public HyperliuqidPositionsInfo()
        {
        }
    }
}
