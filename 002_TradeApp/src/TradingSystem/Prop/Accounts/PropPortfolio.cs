/*
 * Holds an immutable snapshot of a prop account's figures, and every property must be set at
 * creation. As a record it compares by value, so two snapshots with equal figures are equal;
 * AccountId and BoardId are integers and all other figures are decimals.
 */
namespace TradeApp.TradingSystem.Prop.Accounts;

internal sealed record PropPortfolio
{
    public required int AccountId { get; init; }

    public required int BoardId { get; init; }

    public required decimal Balance { get; init; }

    public required decimal Drawdown { get; init; }

    public required decimal BuyingPower { get; init; }

    /// <summary>Начальная маржа открытых позиций и ордеров.</summary>
    public required decimal UsedMargin { get; init; }

    public required decimal FreeMargin { get; init; }

    public required decimal UnrealizedPnl { get; init; }

    public required decimal RealizedPnl { get; init; }

    public required decimal Commission { get; init; }

    public required decimal Pool { get; init; }

    public required decimal FinRes { get; init; }
}
