using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;


/// <summary>
/// Response result data for order creation.
/// Contains only the order identifiers assigned by Bybit.
/// </summary>
[DataContract]
internal sealed record BybitOrderResult
{
    /// <summary>
    /// Bybit-generated unique order id for the newly created order.
    /// </summary>
    [DataMember(Name = "orderId")]
    public string OrderId { get; set; } = string.Empty;

    /// <summary>
    /// User-defined custom order id.
    /// </summary>
    [DataMember(Name = "orderLinkId")]
    public string? ClientOrderId { get; set; }
}
