/*
 * Order response record that overrides the base order's ID properties to attach JSON names, and
 * adds the original client order ID.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

[DataContract]
internal sealed record AsterOrder : AsterBaseOrder
{
    [DataMember(Name = "orderId")]
    public override long OrderID { get; set; }

    [DataMember(Name = "clientOrderId")]
    public override string ClientOrderID { get; set; } = string.Empty;

    [DataMember(Name = "origClientOrderId")]
    public string OrigClientOrderID { get; set; } = string.Empty;
}
