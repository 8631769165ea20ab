/*
 * Wraps one integer chart type, which remains settable after construction.
 */
namespace TradeApp.Windows.Chart;

internal sealed class SetChartTypeMessage
{
    public SetChartTypeMessage(int chartType)
    {
        ChartType = chartType;
    }

    public int ChartType { get; set; }
}
