/*
 * Describes one chart indicator: its type, scale and optional settings. Clone copies these and
 * clones the settings through their own Clone. Open interest is the only type reported as
 * exclusive.
 */
using SpanJson;

using TradeApp.Models.Configuration.VChart;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Models.Configuration.App;

[JsonCustomSerializer(typeof(ChartIndicatorCustomSerializer))]
internal sealed class ChartIndicator {
    internal IndicatorScaleType ScaleType { get; set; }
    internal IndicatorType Type { get; set; }
    internal CompositionType Composition => Type == IndicatorType.OpenInterest ? CompositionType.Exclusive : CompositionType.Compatible;
    /// <summary>
    /// False only for open interest. ChartLayout uses this flag to split such indicators out of a
    /// layout and to merge them back.
    /// </summary>
    internal bool UpdatesLayoutFromTabGroup => Type != IndicatorType.OpenInterest;
    internal IIndicatorSettings? Settings { get; set; }

    internal ChartIndicator Clone()
    {
        return new ChartIndicator
        {
            ScaleType = ScaleType,
            Type = Type,
            Settings = Settings?.Clone()
        };
    }
}
