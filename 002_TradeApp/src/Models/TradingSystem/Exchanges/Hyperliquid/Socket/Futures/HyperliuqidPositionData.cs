/*
 * Describes one position: Symbol from coin, EntryPrice, UnrealizedPnl and Quantity from entryPx,
 * unrealizedPnl and szi, and a nested HyperliquidPositionLeverageInfo from leverage. Symbol passes
 * through SpanStringPoolConverter and each decimal through SpanDecimalConverter, while leverage is
 * mapped by its own class's DataMember names. Equality, hashing and ToString cover all five
 * members and descend into the leverage object. Clone shares that object with the original.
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
    internal sealed class HyperliuqidPositionData : IEquatable<HyperliuqidPositionData>
    {
        [DataMember(Name = "coin")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; }

        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "entryPx")]
        public decimal EntryPrice { get; set; }

        [DataMember(Name = "unrealizedPnl")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal UnrealizedPnl { get; set; }

        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "szi")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// The constructor leaves this null, and it carries no converter attribute.
        /// </summary>
        [DataMember(Name = "leverage")]
        public HyperliquidPositionLeverageInfo Leverage { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliuqidPositionData");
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
            // Appending Leverage calls its ToString one level deeper; this check throws
            // InsufficientExecutionStackException instead of letting a deep chain overflow the
            // stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            a.Append("Symbol = ");
            a.Append((object)this.Symbol);
            a.Append(", EntryPrice = ");
            a.Append(this.EntryPrice.ToString());
            a.Append(", UnrealizedPnl = ");
            a.Append(this.UnrealizedPnl.ToString());
            a.Append(", Quantity = ");
            a.Append(this.Quantity.ToString());
            a.Append(", Leverage = ");
            // A null Leverage appends nothing, so the output ends in "Leverage =  }".
            a.Append((object)this.Leverage);

            return true;
        }

        public static bool operator !=(HyperliuqidPositionData left, HyperliuqidPositionData right) => !(left == right);

        public static bool operator ==(HyperliuqidPositionData left, HyperliuqidPositionData right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        /// <summary>
        /// Members are mixed in declaration order, Symbol first and Leverage last, and a null
        /// Leverage adds zero. Leverage hashes by value, so equal leverage objects give equal
        /// position hashes.
        /// </summary>
        public override int GetHashCode() => ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliuqidPositionData)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.EntryPrice)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.UnrealizedPnl)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + System.Collections.Generic.EqualityComparer<HyperliquidPositionLeverageInfo>.Default.GetHashCode(this.Leverage);

        public override bool Equals(object obj) => this.Equals(obj as HyperliuqidPositionData);

        /// <summary>
        /// Comparison short-circuits from Symbol through Leverage and stops at the first
        /// difference. Leverage compares through its own Equals, so two positions holding separate
        /// but equal leverage objects are equal.
        /// </summary>
        public bool Equals(HyperliuqidPositionData other) => (object)this == (object)other || (object)other != null && typeof(HyperliuqidPositionData) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.EntryPrice, other.EntryPrice) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.UnrealizedPnl, other.UnrealizedPnl) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) && System.Collections.Generic.EqualityComparer<HyperliquidPositionLeverageInfo>.Default.Equals(this.Leverage, other.Leverage);

        public HyperliuqidPositionData Clone() => new HyperliuqidPositionData(this);

        /// <summary>
        /// Shallow copy: the decimals and the string reference are copied, but the clone shares the
        /// same Leverage object, so setting clone.Leverage.CurrentLeverage also changes the
        /// original's leverage.
        /// </summary>
        private HyperliuqidPositionData(HyperliuqidPositionData original)
        {
            this.Symbol = original.Symbol;
            this.EntryPrice = original.EntryPrice;
            this.UnrealizedPnl = original.UnrealizedPnl;
            this.Quantity = original.Quantity;
            this.Leverage = original.Leverage;
        }

        public HyperliuqidPositionData()
        {
            // Symbol starts empty rather than null.
            this.Symbol = string.Empty;
        }
    }
}
