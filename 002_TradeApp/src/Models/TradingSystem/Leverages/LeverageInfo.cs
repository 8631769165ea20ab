/*
 * Holds optional current, minimum and maximum leverage. Neither constructor sets MinLeverage, so
 * it stays null until assigned, and the one-argument constructor also leaves CurrentLeverage null.
 */
namespace TradeApp.Models.TradingSystem.Leverages;

internal sealed record LeverageInfo
{
    public LeverageInfo(decimal? maxLeverage)
    {
        MaxLeverage = maxLeverage;
    }

    public LeverageInfo(decimal? maxLeverage, decimal? currentLeveage)
    {
        CurrentLeverage = currentLeveage;
        MaxLeverage = maxLeverage;
    }

    public decimal? CurrentLeverage { get; set; }

    public decimal? MinLeverage { get; set; }

    public decimal? MaxLeverage { get; set; }
}
