/*
 * Wraps the JSON symbols array; with no initializer, Symbols stays null if absent.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Spot;

internal sealed record KucoinSpotSymbolsWithOpenOrders
{
    [DataMember(Name = "symbols")]
    public string[] Symbols { get; set; }
}
