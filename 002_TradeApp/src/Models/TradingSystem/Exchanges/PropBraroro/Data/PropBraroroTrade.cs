/*
 * Immutable record of one trade fill, linking a TradeId to its OrderId, account and symbol. Every
 * field must be set at creation, and Side and Cross stay as raw bytes with no mapping in this
 * record.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record PropBraroroTrade
{
    public required string TradeId { get; init; }

    public required string OrderId { get; init; }

    public required int AccountId { get; init; }

    public required int SymbolId { get; init; }

    public required long Time { get; init; }

    public required decimal Price { get; init; }

    public required long Quantity { get; init; }

    public required byte Side { get; init; }

    public required byte Cross { get; init; }
}
