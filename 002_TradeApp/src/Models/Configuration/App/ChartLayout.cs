/*
 * Holds a chart's ordered list of plots, with JSON round-tripping, deep cloning and normalization
 * of plot heights. WithoutTabGroupIndicators and GetTabGroupIndicators split a layout by each
 * indicator's UpdatesLayoutFromTabGroup flag. AddTabGroupIndicators merges the second of those
 * parts back into another layout. HasSameStructure and CopySizesFrom carry plot sizes between
 * layouts whose plots line up index by index.
 */
using System.Linq;

using SpanJson;

using TradeApp.Core;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.VChart;

namespace TradeApp.Models.Configuration.App;

[JsonCustomSerializer(typeof(ChartLayoutCustomSerializer))]
internal sealed class ChartLayout {
    public List<ChartPlot> Plots { get; set; } = [];

    public static ChartLayout GetDefaultChartLayout()
    {
        return ProgramCore.ConfigManager.Chart.DefaultLayout.Clone();
    }

    /// <summary>
    /// Blank or whitespace-only input returns null without any parsing.
    /// </summary>
    internal static ChartLayout? Deserialize(string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
            return JsonSerializer.Generic.Utf16.Deserialize<ChartLayout>(json);
        return null;
    }

    internal string Serialize()
    {
        return JsonSerializer.Generic.Utf16.Serialize(this);
    }

    internal ChartLayout Clone() => new() { Plots = Plots.Select(x => x.Clone()).ToList() };

    /// <summary>
    /// Works on a clone, so this layout is left unchanged. Each indicator whose flag is false is
    /// removed. Non-main plots left with no indicators are then dropped, while the main plot is
    /// always kept.
    /// </summary>
    internal ChartLayout WithoutTabGroupIndicators()
    {
        var layout = Clone();

        foreach (var plot in layout.Plots)
            plot.CustomIndicators.RemoveAll(indicator => !indicator.UpdatesLayoutFromTabGroup);
        layout.Plots.RemoveAll(plot => !plot.IsMain && plot.CustomIndicators.Count == 0);

        return layout;
    }

    /// <summary>
    /// Keeps only indicators whose flag is false, plus the main plot even when it has none.
    /// AddTabGroupIndicators uses that main plot to place the other plots around it. Copied plots
    /// keep their IDs and heights.
    /// </summary>
    internal ChartLayout GetTabGroupIndicators()
    {
        var part = new ChartLayout();

        foreach (var plot in Plots)
        {
            var indicators = plot.CustomIndicators.Where(indicator => !indicator.UpdatesLayoutFromTabGroup).ToList();
            if (plot.IsMain || indicators.Count > 0)
            {
                var partPlot = plot.Clone();
                partPlot.CustomIndicators = indicators.Select(indicator => indicator.Clone()).ToList();
                part.Plots.Add(partPlot);
            }
        }
        return part;
    }

    /// <summary>
    /// Compares the plot count, the main flags, and each indicator's type and scale pair by pair in
    /// order. Settings, heights and IDs are ignored, so the same indicators in a different order
    /// count as a different structure.
    /// </summary>
    internal bool HasSameStructure(ChartLayout other)
    {
        if (other.Plots.Count != Plots.Count) return false;

        for (var i = 0; i < Plots.Count; i++)
        {
            var plot = Plots[i];
            var otherPlot = other.Plots[i];
            if (plot.IsMain != otherPlot.IsMain || plot.CustomIndicators.Count != otherPlot.CustomIndicators.Count) return false;

            for (var j = 0; j < plot.CustomIndicators.Count; j++)
                if (plot.CustomIndicators[j].Type != otherPlot.CustomIndicators[j].Type || plot.CustomIndicators[j].ScaleType != otherPlot.CustomIndicators[j].ScaleType)
                    return false;
        }

        return true;
    }

    /// <summary>
    /// Indexes other by this layout's plot count, so other needs at least as many plots. A
    /// HasSameStructure result of true ensures this.
    /// </summary>
    internal void CopySizesFrom(ChartLayout other)
    {
        for (var i = 0; i < Plots.Count; i++)
        {
            Plots[i].HeightPercent = other.Plots[i].HeightPercent;
            Plots[i].MinHeightPixels = other.Plots[i].MinHeightPixels;
        }
    }

    /// <summary>
    /// Rescales heights so they sum to 100. Example: heights 30 and 20 sum to 50, so each is
    /// multiplied by 2, giving 60 and 40.
    /// </summary>
    internal void NormalizeHeights()
    {
        var sum = Plots.Sum(plot => plot.HeightPercent);
        // The empty check also keeps the even split below from dividing by zero.
        if (Plots.Count == 0 || sum == 100f) return;

        // A sum of zero or less, or an infinite sum, cannot be scaled, so every plot gets an equal
        // share. For example, three plots each get about 33.33.
        if (sum <= 0 || float.IsInfinity(sum))
        {
            foreach (var plot in Plots)
                plot.HeightPercent = 100f / Plots.Count;
            return;
        }

        foreach (var plot in Plots)
            plot.HeightPercent *= 100f / sum;
    }

    internal bool HasIndicators()
    {
        return Plots.Exists(plot => plot.CustomIndicators.Count > 0);
    }

    /// <summary>
    /// Expects a part built by GetTabGroupIndicators. Every copied indicator and plot is cloned,
    /// and each added non-main plot gets a new ID.
    /// </summary>
    internal void AddTabGroupIndicators(ChartLayout part)
    {
        var partMainIndex = part.Plots.FindIndex(plot => plot.IsMain);
        var plotMainIndex = Plots.FindIndex(plot => plot.IsMain);

        // If either layout lacks a main plot, the part's main-plot indicators are not added.
        if (partMainIndex >= 0 && plotMainIndex >= 0)
            Plots[plotMainIndex].CustomIndicators.AddRange(part.Plots[partMainIndex].CustomIndicators.Select(indicator => indicator.Clone()));
        for (var i = 0; i < part.Plots.Count; i++)
        {
            if (part.Plots[i].IsMain) continue;

            var partIndicatorsPlot = part.Plots[i].Clone();
            partIndicatorsPlot.ID = GuidUtility.GenerateNotCryptoQualityGuid();

            // A part plot that came before the part's main plot is inserted just before this
            // layout's main plot, and that index moves on one so the order is kept. Example: part
            // [A, Main, B] into [Main, C] gives [A, Main, C, B]. When either layout has no main
            // plot, every plot is appended.
            if (i < partMainIndex && plotMainIndex >= 0)
            {
                Plots.Insert(plotMainIndex, partIndicatorsPlot);
                plotMainIndex++;
            }
            else
                Plots.Add(partIndicatorsPlot);
        }
    }
}
