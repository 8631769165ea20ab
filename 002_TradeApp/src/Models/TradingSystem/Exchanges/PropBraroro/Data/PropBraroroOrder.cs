/*
 * Holds one order as an immutable record, where every property must be set when it is created and
 * two instances are equal when all their property values match.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using MessagePack;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record PropBraroroOrder
{
    public required string TransId { get; init; }
    public required string OrderId { get; init; }
    public required int AccountId { get; init; }
    public required int SymbolId { get; init; }
    public required int BoardName { get; init; }
    public required byte Type { get; init; }
    public required long Time { get; init; }
    /// <summary>
    /// Price and StopPrice are decimal, so they keep exact base-ten digits without binary
    /// floating-point rounding.
    /// </summary>
    public required decimal Price { get; init; }
    public required decimal StopPrice { get; init; }
    public required long Quantity { get; init; }
    public required long RemainingQuanity { get; init; }
    public required byte Side { get; init; }
    public required byte Status { get; init; }
}
