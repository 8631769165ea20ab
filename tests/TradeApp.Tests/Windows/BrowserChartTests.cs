using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.ViewModels.Docking.Documents;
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

    /// <summary>
    /// The browser chart's view makes its browser when shown (the engine started with the program),
    /// and the browser's Initialized hands the chart's bus to the page as its script object.
    /// </summary>
    [AvaloniaFact]
    public async Task ChartView_Shown_RegistersItsBusWithTheBrowser()
    {
        await HeadlessSetup.SignInAsync();
        var chart = new ChartViewModel();
        var view = new ChartWindow { DataContext = chart };
        // The page has reported itself loaded (its "DOCUMENT LOADED"; the page is not part of the code).
        chart.IsLoaded = true;
        var window = new Window { Content = view };
        window.Show();

        Assert.True(chart.ChartBrowser.IsBrowserInitialized);
        Assert.Contains("chartBus", chart.ChartBrowser.JavascriptObjects.Keys);
        window.Close();
        chart.Dispose();
    }

    /// <summary>The page sends a key by its code name ("Escape" for Escape), which the bus turns into the hotkey's key.</summary>
    [Fact]
    public void KeyFromThePage_Escape_IsTheEscapeKey()
    {
        var convert = typeof(ChartBrowserBus).GetMethod("ConvertKeyByName", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(Key.Escape, convert.Invoke(null, ["Escape"]));
    }

    /// <summary>
    /// When no market data comes for several intervals, the realtime bar timer fills the gap with one flat
    /// bar per interval, each one interval after the one before it (not all at the last real bar's next time).
    /// </summary>
    [AvaloniaFact]
    public async Task RealtimeBarTimer_NoDataForSeveralIntervals_FillsOneBarPerInterval()
    {
        await HeadlessSetup.SignInAsync();
        var chart = new ChartViewModel();
        var bus = (ChartBrowserBus)typeof(ChartViewModel).GetField("_browserBus", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart)!;
        var field = (string name) => typeof(ChartBrowserBus).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
        try
        {
            var start = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60_000 - 5 * 60_000;
            bus.SetLastRealKline(new Kline { IntervalType = KlineIntervalType.OneMinute, StartTime = start, ClosePrice = 100m }, true);
            // The last bar came four and a half minutes ago: the timer fills three bars (it leaves two intervals open).
            field("_lastRealtimeBarTimeSeconds").SetValue(bus, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 270);
            typeof(ChartBrowserBus).GetMethod("OnRealtimeBarTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(bus, [null, null]);
            Assert.Equal(start + 3 * 60_000, ((Kline)field("_lastRealKline").GetValue(bus)!).StartTime);
        }
        finally
        {
            chart.Dispose();
        }
    }

    /// <summary>
    /// The chart follows its symbol's socket states with one handler on the market data; a disconnect and
    /// reconnect of the market data leaves it one handler, not one more per reconnect.
    /// </summary>
    [AvaloniaFact]
    public async Task Chart_MarketDataReconnected_KeepsOneSocketStatusHandler()
    {
        await HeadlessSetup.SignInAsync();
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");
        var chart = new ChartViewModel { Symbol = symbol };
        var handlers = () => ((Delegate?)symbol.Owner.GetType().GetField("OnSocketStatusChanged", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(symbol.Owner))?.GetInvocationList().Count(d => d.Target == chart);
        // Set once the chart has taken (or, disconnected, dropped) its trade subscription and status handler.
        var subscribed = () => typeof(ChartViewModel).GetField("_bufferSymbol", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart);
        try
        {
            Assert.Equal(1, handlers());
            // The trading system's status messages for the symbol's market data, as it sends them on a disconnect and a reconnect.
            ProgramCore.BusService.SendMessage(TradingCore.TradingSystem, new ExchangeMarketDataConnectionStatusMessage(symbol.Owner, ConnectionStatus.Disconnecting));
            await ExchangeTestKit.WaitForAsync(() => subscribed() is null, "the chart never saw the disconnect");
            ProgramCore.BusService.SendMessage(TradingCore.TradingSystem, new ExchangeMarketDataConnectionStatusMessage(symbol.Owner, ConnectionStatus.Connected));
            await ExchangeTestKit.WaitForAsync(() => subscribed() is not null, "the chart never saw the reconnect");
            Assert.Equal(1, handlers());
        }
        finally
        {
            chart.Dispose();
            await exchange.DisconnectMarketDataAsync();
        }
    }
}
