using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TradeApp.Windows.Chart;
using Xilium.CefGlue.Avalonia;

namespace TradeApp.Tests.Windows;

public sealed class BrowserChartTests
{
    [AvaloniaFact]
    public void Shutdown_waits_until_the_last_chart_browser_closes()
    {
        var tracker = new GlobalChartsTracker();
        var first = new AvaloniaCefBrowser { LifeSpanHandler = tracker };
        var second = new AvaloniaCefBrowser { LifeSpanHandler = tracker };
        var window = new Window { Content = new StackPanel { Children = { first, second } } };
        window.Show();

        var allClosed = GlobalChartsTracker.WaitForAllBrowsersToCloseAsync();
        Assert.False(allClosed.IsCompleted);

        first.Dispose();
        Assert.False(allClosed.IsCompleted);

        second.Dispose();
        Assert.True(allClosed.IsCompleted);
        Assert.True(GlobalChartsTracker.WaitForAllBrowsersToCloseAsync().IsCompleted);
        window.Close();
    }
}
