/*
 * Carries the base density that an auto-populate recalculation yields.
 */
namespace TradeApp.TradingSystem.AutoPopulate;

internal readonly struct AutoPopulateCalculationResult
{
    public decimal BaseDensity { get; init; }
}
