/*
 * Holds one account snapshot mapped from JSON: balances under marginSummary, position entries
 * under assetPositions, a decimal under withdrawable, plus a DexName the serializer skips.
 * Equality, with == and != routed through Equals, compares all four members by value, and
 * GetHashCode mixes the same members so equal instances hash alike. ToString descends into
 * Balances through its own ToString, and Clone gives a shallow copy that shares nested objects
 * with the original.
 */
using MessagePack;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures
{
    internal sealed class HyperliquidAccountInfo : IEquatable<HyperliquidAccountInfo>
    {
        [DataMember(Name = "marginSummary")]
        public HyperliuqidBalancesInfo Balances { get; set; }

        [DataMember(Name = "assetPositions")]
        public HyperliuqidPositionsInfo[] Positions { get; set; }

        [DataMember(Name = "withdrawable")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Available { get; set; }

        /// <summary>
        /// Excluded from serialization, so it never comes from the JSON, yet it still counts in
        /// Equals, GetHashCode and ToString: two snapshots with identical JSON but different
        /// DexName values are unequal.
        /// </summary>
        [IgnoreDataMember]
        public string DexName { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliquidAccountInfo");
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
            // Appending Balances calls into its ToString; this throws
            // InsufficientExecutionStackException before a deep chain of nested calls can overflow
            // the stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            a.Append("Balances = ");
            a.Append((object)this.Balances);
            a.Append(", Positions = ");
            // An array goes through Append(object), which writes the array's type name rather than
            // its entries; a null member appends nothing.
            a.Append((object)this.Positions);
            a.Append(", Available = ");
            a.Append(this.Available.ToString());
            a.Append(", DexName = ");
            a.Append((object)this.DexName);

            return true;
        }

        public static bool operator !=(HyperliquidAccountInfo left, HyperliquidAccountInfo right) => !(left == right);

        public static bool operator ==(HyperliquidAccountInfo left, HyperliquidAccountInfo right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        public override int GetHashCode() => (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliquidAccountInfo)) * -1521134295 + System.Collections.Generic.EqualityComparer<HyperliuqidBalancesInfo>.Default.GetHashCode(this.Balances)) * -1521134295 + System.Collections.Generic.EqualityComparer<HyperliuqidPositionsInfo[]>.Default.GetHashCode(this.Positions)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Available)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.DexName);

        public override bool Equals(object obj) => this.Equals(obj as HyperliquidAccountInfo);

        /// <summary>
        /// Positions uses the default array comparer, which checks references, so two snapshots
        /// holding separate arrays with equal entries are unequal.
        /// </summary>
        public bool Equals(HyperliquidAccountInfo other) => (object)this == (object)other || (object)other != null && typeof(HyperliquidAccountInfo) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<HyperliuqidBalancesInfo>.Default.Equals(this.Balances, other.Balances) && System.Collections.Generic.EqualityComparer<HyperliuqidPositionsInfo[]>.Default.Equals(this.Positions, other.Positions) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Available, other.Available) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.DexName, other.DexName);

        public HyperliquidAccountInfo Clone() => new HyperliquidAccountInfo(this);

        /// <summary>
        /// Copies references only: the clone shares the original's Balances object and Positions
        /// array.
        /// </summary>
        private HyperliquidAccountInfo(HyperliquidAccountInfo original)
        {
            this.Balances = original.Balances;
            this.Positions = original.Positions;
            this.Available = original.Available;
            this.DexName = original.DexName;
        }

        public HyperliquidAccountInfo()
        {
            // A new instance has a non-null empty Positions array and DexName, while Balances
            // stays null until assigned.
            this.Positions = System.Array.Empty<Models.TradingSystem.Exchanges.Hyperliquid.Socket.Futures.HyperliuqidPositionsInfo>();
            this.DexName = string.Empty;
        }
    }
}
