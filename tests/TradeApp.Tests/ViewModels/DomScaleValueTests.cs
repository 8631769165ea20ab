using TradeApp.ViewModels.Controls.DOM;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The DOM's scale popup (job 6): a percent scale shows as its fraction, and changing the value
/// refreshes the shown text.
/// </summary>
public sealed class DomScaleValueTests
{
    [Fact]
    public void PercentScalesShowTheirFractionWithoutTrailingZeros()
    {
        Assert.Equal("0.25", new DOMScaleValueViewModel(0.250m, isChecked: false).ValueFormatted);
        Assert.Equal("1,234.5", new DOMScaleValueViewModel(1234.50m, isChecked: false).ValueFormatted);
    }

    [Fact]
    public void ANewValueRefreshesTheShownText()
    {
        var scale = new DOMScaleValueViewModel(10, isChecked: false);
        List<string?> changed = [];
        scale.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        scale.Value = 1.5m;
        scale.Value = 1.5m;

        Assert.Equal([nameof(DOMScaleValueViewModel.Value), nameof(DOMScaleValueViewModel.ValueFormatted)], changed);
        Assert.Equal("1.5", scale.ValueFormatted);
    }
}
