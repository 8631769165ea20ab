/*
 * Immutable row joining one portfolio with its account and board names, built by the catalog's
 * rebuild. Being a record, it compares by value, so unchanged data yields equal rows. The money
 * fields are copied unchanged from the portfolio.
 */
using EnumsNET;
using System.Runtime.CompilerServices;

#nullable enable

namespace TradeApp.TradingSystem.Prop.Accounts
{
    sealed record class PropAccountPortfolio
    {
        public required int AccountId { get; init; }
        public required int BoardId { get; init; }
        public required string AccountName { get; init; }
        public required string BoardName { get; init; }
        public required decimal Balance { get; init; }
        public required decimal Drawdown { get; init; }
        public required decimal BuyingPower { get; init; }
        public required decimal UsedMargin { get; init; }
        public required decimal FreeMargin { get; init; }
        public required decimal FinRes { get; init; }
    }
}
