/*
 * Models an algo order that reuses the base record's two ID properties but binds them to the
 * algoId and clientAlgoId JSON keys, and prints itself under its own type name.
 */
using System.Text;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST
{
    sealed record BinanceAlgoOrder : BinanceBaseOrder
    {
        /// <summary>
        /// Overriding the virtual properties only changes the serialized key names; PrintMembers
        /// still labels the values OrderID and ClientOrderID.
        /// </summary>
        [DataMember(Name = "algoId")]
        public override long OrderID { get; set; }

        [DataMember(Name = "clientAlgoId")]
        public override string ClientOrderID { get; set; } = string.Empty;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BinanceAlgoOrder");
            stringBuilder.Append(" { ");
            // The base PrintMembers always returns true, so a space always precedes the closing
            // brace.
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            return base.PrintMembers(builder);
        }
    }
}
