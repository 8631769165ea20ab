using TradeApp.Models.Configuration.TradeTape;
using TradeApp.Windows.TradeTape.Enums;

namespace TradeApp.Tests.Models;

/// <summary>
/// The trade tape's column layout: positions follow width and visibility, and a copy (the
/// settings window edits one) keeps order, widths and hidden columns.
/// </summary>
public sealed class TradeTapeColumnLayoutTests
{
    [Fact]
    public void HiddenAndResizedColumnsMoveTheOthers()
    {
        var layout = new TradeTapeColumnLayout();
        var changes = 0;
        layout.OnLayoutChanged += (_, _) => changes++;

        layout.SetWidth(TradeTapeColumnType.Price, 500);
        layout.SetVisible(TradeTapeColumnType.Volume, false);

        Assert.Equal(TradeTapeColumn.MaxWidth, layout.Get(TradeTapeColumnType.Price).Width);
        Assert.Equal(90 + 300 + 90, layout.TotalWidth);
        Assert.Equal(390, layout.Get(TradeTapeColumnType.VolumeUsd).X);
        Assert.Equal(2, changes);

        // Within 3 pixels of a column's right edge is its resize grip; past it, the next column.
        Assert.Same(layout.Get(TradeTapeColumnType.Price), layout.HitTest(392, out var onGrip));
        Assert.True(onGrip);
        Assert.Same(layout.Get(TradeTapeColumnType.VolumeUsd), layout.HitTest(400, out onGrip));
        Assert.False(onGrip);
    }

    [Fact]
    public void CopyKeepsOrderWidthsAndHiddenColumns()
    {
        var layout = new TradeTapeColumnLayout();
        layout.MoveColumn(3, 0);
        layout.SetWidth(TradeTapeColumnType.Time, 10);
        layout.SetVisible(TradeTapeColumnType.Price, false);

        var copy = layout.Clone();

        Assert.Equal(
            [TradeTapeColumnType.VolumeUsd, TradeTapeColumnType.Time, TradeTapeColumnType.Price, TradeTapeColumnType.Volume],
            copy.Columns.Select(c => c.Type));
        Assert.Equal((TradeTapeColumn.MinWidth, false), (copy.Get(TradeTapeColumnType.Time).Width, copy.Get(TradeTapeColumnType.Price).IsVisible));
        Assert.Equal(90 + TradeTapeColumn.MinWidth, copy.Get(TradeTapeColumnType.Volume).X);
    }
}
