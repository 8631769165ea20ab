/*
 * Represents one plot of a chart layout: its ID, main flag, height percentage, minimum pixel
 * height and indicators. Clone copies all of these and clones each indicator.
 */
using System.Linq;

using SpanJson;

using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.VChart;
using TradeApp.Windows.ChartNew.Elements;

namespace TradeApp.Models.Configuration.App;

[JsonCustomSerializer(typeof(ChartPlotCustomSerializer))]
internal sealed class ChartPlot {
    public ChartPlot()
    {
        // Each new plot gets a fresh ID. Clone then overwrites it, so a copy keeps the original's
        // ID.
        ID = GuidUtility.GenerateNotCryptoQualityGuid();
    }

    internal Guid ID { get; set; }
    /// <summary>
    /// True when any indicator is open interest, the only type that ChartIndicator reports as
    /// exclusive.
    /// </summary>
    internal bool ContainsExclusive => CustomIndicators.Exists(x => x.Composition == CompositionType.Exclusive);
    internal bool IsMain { get; set; }
    internal float HeightPercent { get; set; }
    internal int MinHeightPixels { get; set; }
    internal List<ChartIndicator> CustomIndicators { get; set; } = [];

    internal ChartPlot Clone() => new()
    {
        ID = ID,
        IsMain = IsMain,
        HeightPercent = HeightPercent,
        MinHeightPixels = MinHeightPixels,
        CustomIndicators = CustomIndicators.Select(x => x.Clone()).ToList()
    };
}
