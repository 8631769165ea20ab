/*
 * Immutable account record with id, name, currency and a boards string; the catalog reads only Id
 * and Name.
 */
using EnumsNET;
using System.Runtime.CompilerServices;

#nullable enable

namespace TradeApp.TradingSystem.Prop.Accounts
{
    sealed record class PropAccount
    {
        public required int Id { get; init; }
        public required string Name { get; init; }
        public required string Currency { get; init; }
        public required string Boards { get; init; }
    }
}
