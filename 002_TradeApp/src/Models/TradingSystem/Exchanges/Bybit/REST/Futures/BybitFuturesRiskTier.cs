/*
 * Holds a symbol string and two decimals read from the JSON keys symbol, riskLimitValue and
 * maxLeverage. Each field is parsed by the named span converter. Equality and hashing cover the
 * type and all three values. ToString lists them in declaration order, and Clone copies them into
 * a new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Futures
{
    internal sealed class BybitFuturesRiskTier : IEquatable<BybitFuturesRiskTier>
    {
        private Type EqualityContract => typeof(BybitFuturesRiskTier);

        /// <summary>
        /// Read and written through SpanStringPoolConverter.
        /// </summary>
        [DataMember(Name = "symbol")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; }

        /// <summary>
        /// This field and MaxLeverage below both go through SpanDecimalConverter.
        /// </summary>
        [DataMember(Name = "riskLimitValue")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal RiskLimitValue { get; set; }

        [DataMember(Name = "maxLeverage")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal MaxLeverage { get; set; }

        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BybitFuturesRiskTier");
            stringBuilder.Append(" { ");
            // Output looks like BybitFuturesRiskTier { Symbol = BTCUSDT, RiskLimitValue = 2000000,
            // MaxLeverage = 100 }. The trailing space is always present.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private Boolean PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Symbol = ");
            builder.Append((object)this.Symbol);
            builder.Append(", RiskLimitValue = ");
            // Both decimals print with their stored scale in the current culture, so 100.00m shows
            // as "100.00".
            builder.Append(this.RiskLimitValue.ToString());
            builder.Append(", MaxLeverage = ");
            builder.Append(this.MaxLeverage.ToString());
            return true;
        }

        public static Boolean operator !=(BybitFuturesRiskTier left, BybitFuturesRiskTier right) => !(left == right);

        public static Boolean operator ==(BybitFuturesRiskTier left, BybitFuturesRiskTier right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        /// <summary>
        /// The four terms are folded by multiply and add in declaration order, so every field
        /// affects the result. Decimals with the same value but different scale hash alike, which
        /// keeps the hash consistent with Equals.
        /// </summary>
        public override Int32 GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.RiskLimitValue)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.MaxLeverage);

        public override Boolean Equals(Object obj) => Equals(obj as BybitFuturesRiskTier);

        /// <summary>
        /// The comparison stops at the first field that differs. Decimals compare numerically, so a
        /// MaxLeverage of 100m equals 100.0m.
        /// </summary>
        public Boolean Equals(BybitFuturesRiskTier other) => ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && EqualityComparer<decimal>.Default.Equals(this.RiskLimitValue, other.RiskLimitValue) && EqualityComparer<decimal>.Default.Equals(this.MaxLeverage, other.MaxLeverage));

        public BybitFuturesRiskTier Clone() => new BybitFuturesRiskTier(this);

        /// <summary>
        /// Copies all three values. The clone shares the same Symbol string instance.
        /// </summary>
        private BybitFuturesRiskTier(BybitFuturesRiskTier original)
        {
            this.Symbol = original.Symbol;
            this.RiskLimitValue = original.RiskLimitValue;
            this.MaxLeverage = original.MaxLeverage;
        }

        /// <summary>
        /// Symbol starts empty, and both decimals start at 0m.
        /// </summary>
        public BybitFuturesRiskTier()
        {
            this.Symbol = String.Empty;
        }
    }
}
