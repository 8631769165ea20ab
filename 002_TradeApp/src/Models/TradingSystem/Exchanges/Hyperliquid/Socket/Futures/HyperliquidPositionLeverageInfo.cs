/*
 * Holds a position's leverage as a string from the type key and a decimal from the value key. It
 * compares by value over both members, with a matching hash, a readable text form and a shallow
 * clone.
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
    internal sealed class HyperliquidPositionLeverageInfo : IEquatable<HyperliquidPositionLeverageInfo>
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Carries no custom converter attribute, unlike the decimal members of the account,
        /// balance and position classes, so it goes through the serializer's default decimal
        /// handling.
        /// </summary>
        [DataMember(Name = "value")]
        public decimal CurrentLeverage { get; set; }

        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("HyperliquidPositionLeverageInfo");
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

            a.Append("Type = ");
            a.Append((object)this.Type);
            a.Append(", CurrentLeverage = ");
            // decimal.ToString follows the current culture, so 2.5 prints as 2,5 where the
            // separator is a comma, and the text may not parse back under another culture.
            a.Append(this.CurrentLeverage.ToString());

            return true;
        }

        public static bool operator !=(HyperliquidPositionLeverageInfo left, HyperliquidPositionLeverageInfo right) => !(left == right);

        public static bool operator ==(HyperliquidPositionLeverageInfo left, HyperliquidPositionLeverageInfo right) => (object)left == (object)right || (object)left != null && left.Equals(right);

        /// <summary>
        /// Starts from the type's hash, then for each member multiplies the running value by the
        /// same constant and adds that member's hash; Type goes in before CurrentLeverage, so
        /// reordering changes every hash.
        /// </summary>
        public override int GetHashCode() => (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(typeof(HyperliquidPositionLeverageInfo)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Type)) * -1521134295 + System.Collections.Generic.EqualityComparer<decimal>.Default.GetHashCode(this.CurrentLeverage);

        public override bool Equals(object obj) => this.Equals(obj as HyperliquidPositionLeverageInfo);

        /// <summary>
        /// Type is compared ordinally and case-sensitively; CurrentLeverage compares by value, so
        /// 10m and 10.0m are equal.
        /// </summary>
        public bool Equals(HyperliquidPositionLeverageInfo other) => (object)this == (object)other || (object)other != null && typeof(HyperliquidPositionLeverageInfo) == ((object)other).GetType() && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Type, other.Type) && System.Collections.Generic.EqualityComparer<decimal>.Default.Equals(this.CurrentLeverage, other.CurrentLeverage);

        public HyperliquidPositionLeverageInfo Clone() => new HyperliquidPositionLeverageInfo(this);

        private HyperliquidPositionLeverageInfo(HyperliquidPositionLeverageInfo original)
        {
            this.Type = original.Type;
            this.CurrentLeverage = original.CurrentLeverage;
        }

        public HyperliquidPositionLeverageInfo()
        {
            // Type starts as an empty string rather than null, while CurrentLeverage defaults to
            // zero.
            this.Type = string.Empty;
        }
    }
}
