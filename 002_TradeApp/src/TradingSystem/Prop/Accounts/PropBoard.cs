/*
 * Immutable board record; the catalog keys boards by Id and copies Name into each row.
 */
using EnumsNET;
using System.Runtime.CompilerServices;

#nullable enable

namespace TradeApp.TradingSystem.Prop.Accounts
{
    sealed record class PropBoard
    {
        public required int Id { get; init; }
        public required string Code { get; init; }
        public required string Name { get; init; }
    }
}
