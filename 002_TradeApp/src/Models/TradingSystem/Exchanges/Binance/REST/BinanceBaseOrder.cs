/*
 * Abstract record with the order ID and client order ID shared by Binance order types, bound to
 * the orderId and clientOrderId keys. Derived records override these virtual properties to bind
 * other keys. ToString calls the virtual PrintMembers, so a derived type can extend the printed
 * members.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST
{
    abstract record BinanceBaseOrder
    {
        [DataMember(Name = "orderId")]
        public virtual long OrderID { get; set; } = default;

        [DataMember(Name = "clientOrderId")]
        public virtual string ClientOrderID { get; set; } = String.Empty;

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("BinanceBaseOrder");
            stringBuilder.Append(" { ");
            // For OrderID 5 and ClientOrderID "abc" this produces "BinanceBaseOrder { OrderID = 5,
            // ClientOrderID = abc }".
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        protected virtual bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of letting deeply nested printing
            // overflow the stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("OrderID = ");
            builder.Append(OrderID.ToString());
            builder.Append(", ClientOrderID = ");
            builder.Append((object?)ClientOrderID);
            return true;
        }
    }
}
