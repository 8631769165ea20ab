/*
 * Wraps one decimal read from the JSON key tickSize through SpanDecimalConverter. Instances are
 * equal and hash alike when that value matches numerically. ToString prints it, and Clone makes a
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST.Spot.Filters
{
    internal sealed class BybitSpotPriceFilter : IEquatable<BybitSpotPriceFilter>
    {
        private Type EqualityContract => typeof(BybitSpotPriceFilter);

        /// <summary>
        /// Parsed and written through SpanDecimalConverter.
        /// </summary>
        [DataMember(Name = "tickSize")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal TickSize { get; set; }

        public override String ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BybitSpotPriceFilter");
            stringBuilder.Append(" { ");
            // Output looks like BybitSpotPriceFilter { TickSize = 0.01 }. Because PrintMembers
            // returns true, the space before the brace is always added.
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
            builder.Append("TickSize = ");
            // The value prints with its stored scale in the current culture, so 0.010m shows as
            // "0.010".
            builder.Append(this.TickSize.ToString());
            return true;
        }

        public static Boolean operator !=(BybitSpotPriceFilter left, BybitSpotPriceFilter right) => !(left == right);

        public static Boolean operator ==(BybitSpotPriceFilter left, BybitSpotPriceFilter right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        /// <summary>
        /// With one field there is a single multiply and add. 0.01m and 0.010m hash alike because
        /// decimal hashing follows numeric value.
        /// </summary>
        public override Int32 GetHashCode() => EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.TickSize);

        public override Boolean Equals(Object obj) => Equals(obj as BybitSpotPriceFilter);

        /// <summary>
        /// 0.01m and 0.010m are equal here, even though ToString prints them differently.
        /// </summary>
        public Boolean Equals(BybitSpotPriceFilter other) => ReferenceEquals(this, other) || (other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<decimal>.Default.Equals(this.TickSize, other.TickSize));

        public BybitSpotPriceFilter Clone() => new BybitSpotPriceFilter(this);

        private BybitSpotPriceFilter(BybitSpotPriceFilter original)
        {
            this.TickSize = original.TickSize;
        }

        /// <summary>
        /// TickSize stays at 0m until it is assigned.
        /// </summary>
        public BybitSpotPriceFilter()
        {
        }
    }
}
