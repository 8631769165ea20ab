/*
 * Holds a symbol string and a decimal read from the JSON keys symbol and leverage, each parsed by
 * the named span converter. Equality, hashing and ToString all work over the type plus both
 * values. Clone copies them into a new instance.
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
    internal sealed class BybitFuturesLeverageResponse : IEquatable<BybitFuturesLeverageResponse>
    {
        private Type EqualityContract => typeof(BybitFuturesLeverageResponse);

        /// <summary>
        /// The JSON value is read and written through SpanStringPoolConverter instead of the
        /// serializer's default string handling.
        /// </summary>
        [DataMember(Name = "symbol")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Symbol { get; set; }

        /// <summary>
        /// The JSON value is handled by SpanDecimalConverter instead of the default number
        /// handling.
        /// </summary>
        [DataMember(Name = "leverage")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Leverage { get; set; }

        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BybitFuturesLeverageResponse");
            stringBuilder.Append(" { ");
            // Output looks like BybitFuturesLeverageResponse { Symbol = BTCUSDT, Leverage = 10 }.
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
            builder.Append(", Leverage = ");
            // Decimal ToString keeps the stored scale and uses the current culture. So 10.50m
            // prints as "10.50", or as "10,50" under a culture that uses a comma for decimals.
            builder.Append(this.Leverage.ToString());
            return true;
        }

        public static Boolean operator !=(BybitFuturesLeverageResponse left, BybitFuturesLeverageResponse right) => !(left == right);

        public static Boolean operator ==(BybitFuturesLeverageResponse left, BybitFuturesLeverageResponse right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        /// <summary>
        /// Decimal hashing is consistent with numeric equality, so 10m and 10.0m give the same
        /// hash.
        /// </summary>
        public override Int32 GetHashCode() => (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Leverage);

        public override Boolean Equals(Object obj) => Equals(obj as BybitFuturesLeverageResponse);

        /// <summary>
        /// Decimals compare by value, not by scale, so leverages of 10m and 10.0m are equal even
        /// though ToString prints them differently.
        /// </summary>
        public Boolean Equals(BybitFuturesLeverageResponse other) => ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) && EqualityComparer<decimal>.Default.Equals(this.Leverage, other.Leverage));

        public BybitFuturesLeverageResponse Clone() => new BybitFuturesLeverageResponse(this);

        private BybitFuturesLeverageResponse(BybitFuturesLeverageResponse original)
        {
            this.Symbol = original.Symbol;
            this.Leverage = original.Leverage;
        }

        /// <summary>
        /// Symbol starts empty and Leverage starts at 0m.
        /// </summary>
        public BybitFuturesLeverageResponse()
        {
            this.Symbol = String.Empty;
        }
    }
}
