using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using TradeApp.Controls.DOM;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.ViewModels.Docking.Documents;
using Xilium.CefGlue.Avalonia;

namespace TradeApp.Windows.Chart;

/// <summary>
/// The docked browser chart (ChartViewModel.WindowType): a wrapper holding the view model's
/// embedded browser, made here the first time the window gets its view model and counted by
/// GlobalChartsTracker so that shutdown waits for it. The full-screen window borrows the browser
/// from ChartWrapper and gives it back.
/// </summary>
internal sealed class ChartWindow : UserControl, IDisposable
{
    private readonly Grid _root = new();

    public ChartWindow()
    {
        ChartWrapper = new Border();
        _root.Children.Add(ChartWrapper);
        Content = _root;
    }

    internal Border ChartWrapper { get; }

    internal ChartViewModel? ViewModel { get; private set; }

    /// <summary>
    /// Replaces a browser that failed with a new one on the same page; false when the window has no
    /// chart to show it for.
    /// </summary>
    internal bool UpdateBrowser()
    {
        if (ViewModel is null)
            return false;

        ChartWrapper.Child = null;
        // The view model's setter releases the failed browser before it takes the new one.
        ViewModel.ChartBrowser = CreateBrowser();
        ShowBrowser();
        ViewModel.RefreshBrowser(true);
        return true;
    }

    /// <summary>
    /// The push-quota notice for a signal level, shown where the level was clicked on the chart.
    /// </summary>
    internal void ShowSignalPushLimit(int limit, double x, double y)
    {
        var content = new SignalPushLimitPopup
        {
            DataContext = SignalPushLimitViewModel.Create(limit, TradingCore.ExchangeUserConnectionStorage)
        };
        var popup = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementRect = new Rect(x, y, 1, 1),
            IsLightDismissEnabled = true,
            Child = content
        };
        content.CloseRequested += (_, _) => popup.IsOpen = false;
        popup.Closed += (_, _) => _root.Children.Remove(popup);
        _root.Children.Add(popup);
        popup.IsOpen = true;
    }

    public void Dispose()
    {
        ChartWrapper.Child = null;
        ViewModel = null;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        ViewModel = DataContext as ChartViewModel;
        if (ViewModel is null)
            return;

        if (ViewModel.ChartBrowser is null)
        {
            ViewModel.ChartBrowser = CreateBrowser();
            ShowBrowser();
            ViewModel.RefreshBrowser();
        }
        else
        {
            ShowBrowser();
        }
    }

    private static AvaloniaCefBrowser CreateBrowser() => new() { LifeSpanHandler = new GlobalChartsTracker() };

    /// <summary>While the chart is full screen its browser stays in that window.</summary>
    private void ShowBrowser()
    {
        if (ViewModel?.FullScreenWindowWindow is null && ViewModel?.ChartBrowser is { Parent: null } browser)
            ChartWrapper.Child = browser;
    }
}
