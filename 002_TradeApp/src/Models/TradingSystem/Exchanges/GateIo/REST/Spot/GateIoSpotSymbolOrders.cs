using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Spot;

#nullable enable

/// <summary>
/// Спотовые ордера по одной или по всем торговым парам GateIo API v4.
/// </summary>
internal sealed record GateIoSpotSymbolOrders
{
    [DataMember(Name = "total")]
    public int Total { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a response without "orders" never leaves null here.
    /// </summary>
    [DataMember(Name = "orders")]
    public GateIoSpotOrder[] Orders { get; set; } = [];
}
