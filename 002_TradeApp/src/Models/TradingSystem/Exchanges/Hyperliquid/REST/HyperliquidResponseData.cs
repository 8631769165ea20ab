/*
 * Generic holder for a "statuses" payload; T sets its shape, such as a single object or a list.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Hyperliquid.REST;

using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

[DataContract]
internal sealed record HyperliquidResponseData<T>
{
    [DataMember(Name = "statuses")]
    public T? Statuses { get; set; }
}
