using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The DOM's centre price (job 6): the middle of the book on the price step the DOM renders.
/// </summary>
public sealed class DomCenteringTests
{
    [Fact]
    public void CentreIsTheMidpointRoundedDownToTheScaleStep()
    {
        Assert.True(DomAutoCentering.TryGetCenterPrice(100, 105, 5, out long price));
        Assert.Equal(100, price);

        // One side alone (the other absent as 0 or long.MaxValue) gives that side on the step.
        Assert.True(DomAutoCentering.TryGetCenterPrice(0, 127, 10, out price));
        Assert.Equal(120, price);
        Assert.False(DomAutoCentering.TryGetCenterPrice(0, long.MaxValue, 10, out _));
    }

    [Fact]
    public void CrossedBookHasNoCentreUnlessAllowed()
    {
        Assert.False(DomAutoCentering.TryGetCenterPrice(110, 100, 1, out _));
        Assert.True(DomAutoCentering.TryGetCenterPrice(110, 100, 1, out long price, allowCrossed: true));
        Assert.Equal(105, price);
    }

    [Fact]
    public void RecentresOnceTheMiddleDriftsHalfTheDistance()
    {
        // 40 rows of 10 px away, 1000 px high, 80 %: 400 >= 400.
        Assert.True(DomAutoCentering.ShouldCenter(1040, 1000, 1, 10, 1000m, 80m));
        Assert.False(DomAutoCentering.ShouldCenter(1039, 1000, 1, 10, 1000m, 80m));
    }
}
