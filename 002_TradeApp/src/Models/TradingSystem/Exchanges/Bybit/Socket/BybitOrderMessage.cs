/*
 * Describes an order pushed over the socket: every BybitOrder field plus the product category,
 * read from the "category" string into a BybitCategory value.
 */
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using Braroro.JSON;
using SpanJson;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Socket;

internal sealed record BybitOrderMessage : BybitOrder
{
    /// <summary>
    /// Product type
    /// Unified account: spot,linear,option
    /// </summary>       
    [DataMember(Name = "category")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BybitCategory>))]
    public BybitCategory Category { get; set; }
}
