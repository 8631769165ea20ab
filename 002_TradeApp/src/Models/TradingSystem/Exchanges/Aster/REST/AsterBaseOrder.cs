/*
 * Base record giving Aster orders an exchange ID and a client ID, both overridable.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST;

internal abstract record AsterBaseOrder
{
    public virtual long OrderID { get; set; }

    public virtual string ClientOrderID { get; set; } = string.Empty;
}
