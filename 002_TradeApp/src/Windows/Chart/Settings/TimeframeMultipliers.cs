/*
 * Groups the multiplier strings for each timeframe family, and every array must be set when the
 * object is created.
 */
namespace TradeApp.Windows.Chart.Settings;

sealed class TimeframeMultipliers
{
    public required string[] Seconds { get; set; }
    public required string[] Intraday { get; set; }
    public required string[] Daily { get; set; }
    public required string[] Weekly { get; set; }
    public required string[] Monthly { get; set; }
}
