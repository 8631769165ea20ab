/*
 * Holds leverage minimum, maximum and step as init-only values, set by the constructor or copied
 * with a with-expression.
 */
namespace TradeApp.Models.TradingSystem.Leverages;

internal sealed record LeverageBounds
{
    public LeverageBounds(decimal minLeverage, decimal maxLeverage, decimal step)
    {
        MinLeverage = minLeverage;
        MaxLeverage = maxLeverage;
        Step = step;
    }

    internal decimal MinLeverage { get; init; }

    internal decimal MaxLeverage { get; init; }

    internal decimal Step { get; init; }
}
