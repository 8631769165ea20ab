/*
 * Immutable record of one position an account holds in a symbol, with every field required at
 * creation. OpenTime and a whole-number Quantity are longs; price, realized PnL and commission are
 * decimals.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Data;

internal sealed record PropBraroroPosition
{
    public required int AccountId { get; init; }

    public required int SymbolId { get; init; }

    public required long OpenTime { get; init; }

    public required decimal Price { get; init; }

    public required long Quantity { get; init; }

    public required decimal RealizedPnL { get; init; }

    public required decimal Commission { get; init; }
}
