/*
 * Carries one futures position entry from a Binance socket message, deserialized by SpanJson. Each
 * field uses a custom converter: SpanStringPoolConverter for the symbol, SpanDecimalConverter for
 * quantity, entry price and unrealized PnL, and SpanNullableIntFromStringConverter for leverage.
 * ToString builds a record-style text through the private PrintMembers.
 */
using System;
using System.Text;
using Braroro.JSON;
using SpanJson;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Futures
{
    sealed record BinanceFuturesPositionMessage
    {
        public BinanceFuturesPositionMessage()
        { }

        // "s":"ADAUSDT"          Symbol
        // "pa":"50"              Position Amount
        // "ep":"0.27171484"      Entry Price
        // "up":"0.01372557"      Unrealized PnL
        // "l":"100"              Actual leverage

        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        [DataMember(Name = "s")]
        public string Symbol { get; set; } = String.Empty;

        // positive quantity denotes long position
        // negative quantity denotes short
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "pa")]
        public decimal Quantity { get; set; } = default;

        /// <summary>
        /// A decimal keeps an entry price such as 0.27171484 exactly, where a double could round
        /// it.
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "ep")]
        public decimal EntryPrice { get; set; } = default;

        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "up")]
        public decimal UnrealizedPnl { get; set; } = default;

        [JsonCustomSerializer(typeof(SpanNullableIntFromStringConverter))]
        [DataMember(Name= "l")]
        public int? Leverage { get; set; } = default;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BinanceFuturesPositionMessage");
            stringBuilder.Append(" { ");
            // For the sample above, in a culture that uses '.' as decimal separator, the result is
            // "BinanceFuturesPositionMessage { Symbol = ADAUSDT, Quantity = 50, EntryPrice =
            // 0.27171484, UnrealizedPnl = 0.01372557, Leverage = 100 }".
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Symbol = ");
            builder.Append((object?)(Symbol));
            builder.Append(", Quantity = ");
            builder.Append(Quantity.ToString());
            builder.Append(", EntryPrice = ");
            builder.Append(EntryPrice.ToString());
            builder.Append(", UnrealizedPnl = ");
            builder.Append(UnrealizedPnl.ToString());
            builder.Append(", Leverage = ");
            // ToString on a null int? returns an empty string, so a position without leverage
            // prints "Leverage = " with nothing after it.
            builder.Append(Leverage.ToString());
            return true;
        }
    }

}
