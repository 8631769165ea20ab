using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using SkiaSharp;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Exchanges.Binance;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The terminal's own chart (job 8), opened by the main window's chart button (DockingManager.OpenChartNew)
/// and given the stand-in exchange's symbol as the symbol selector gives it: its tab shows the symbol, its
/// candles are the stand-in's klines, and its view builds a frame of them on the window's render thread.
/// </summary>
public sealed class ChartNewTests
{
    [AvaloniaFact]
    public async Task Chart_OnTheStandInsSymbol_ShowsTheStandInsCandles()
    {
        var (window, chart, symbol) = await OpenChartAsync();
        var tab = ((Window)window.Host!).GetVisualDescendants().OfType<ChartTabNew>().Single();
        Assert.Contains(tab.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == symbol.Title);

        // A closed candle ten minutes back is the stand-in's kline of that minute.
        var time = chart.Klines.GetLast()!.StartTime - 10 * 60_000;
        var kline = chart.Klines.GetKlines(time, 1)[0];
        using var http = new HttpClient();
        using var klines = JsonDocument.Parse(await http.GetStringAsync(Environment.GetEnvironmentVariable("TRADEAPP_BINANCE_ENDPOINT")
            + $"/fapi/v1/klines?symbol=BTCUSDT&interval=1m&startTime={time}&endTime={time + 59_999}", TestContext.Current.CancellationToken));
        var standIn = klines.RootElement[0];
        Assert.Equal(time, standIn[0].GetInt64());
        Assert.Equal(decimal.Parse(standIn[1].GetString()!, CultureInfo.InvariantCulture), kline.OpenPrice);
        Assert.Equal(decimal.Parse(standIn[4].GetString()!, CultureInfo.InvariantCulture), kline.ClosePrice);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>After its first frame the chart's render thread builds its candles (middle layer) again as the stand-in trades.</summary>
    [AvaloniaFact]
    public async Task Chart_AfterItsFirstFrame_RedrawsItsCandlesAsTheStandInTrades()
    {
        var (window, chart, _) = await OpenChartAsync();
        var view = chart.OwnerWindow!;
        var metrics = view.RenderThread.Metrics;
        // The compositor has made the surfaces of the chart's size and drawn its first frame on
        // them (RenderCustom, which the headless platform does not run).
        view.NeedUpdateSize = false;
        await Task.Delay(1100, TestContext.Current.CancellationToken);
        metrics.TryComplete(Stopwatch.GetTimestamp(), 0);
        var close = chart.Klines.GetLast()!.ClosePrice;
        for (var end = DateTime.UtcNow.AddSeconds(20); chart.Klines.GetLast()!.ClosePrice == close; await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "the stand-in made no trade");
        await Task.Delay(1100, TestContext.Current.CancellationToken);
        var statistics = metrics.TryComplete(Stopwatch.GetTimestamp(), 0)!;
        Assert.True(statistics.Timings[(int)RenderTimingStage.Middle].Samples > 0, "the candles were not drawn again");
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>A pointer move over the chart reaches its view, as the point its crosshair is drawn at (the view handles the pointer messages off the UI thread).</summary>
    [AvaloniaFact]
    public async Task Chart_PointerMove_PlacesTheCrosshair()
    {
        var (window, chart, _) = await OpenChartAsync();
        var view = chart.OwnerWindow!;
        var host = (Window)window.Host!;
        var point = new Point(Math.Round(view.Bounds.Width / 2), Math.Round(view.Bounds.Height / 2));
        host.MouseMove(view.TranslatePoint(point, host)!.Value, RawInputModifiers.None);
        for (var end = DateTime.UtcNow.AddSeconds(5); view.LastPosition != point; await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "the pointer move never reached the crosshair");
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>
    /// A long held on the chart's future whose book no DOM keeps (the chart takes the trades only, #23):
    /// its position label's PnL is not valued at an empty book's bid of 0 (minus the whole entry, "-60$").
    /// </summary>
    [AvaloniaFact]
    public async Task Chart_PositionOnASymbolWithoutBook_ShowsNoLossOfTheWholeEntry()
    {
        var (window, chart, symbol) = await OpenChartAsync();
        var connection = TradingCore.ExchangeStorage[ExchangeType.Binance].AddUserConnection(new BinanceUserConnectionSettings(Guid.NewGuid(), "stand-in", 0, default, false, true,
            new ExchangeCredential(StandInExchange.ApiKey, StandInExchange.SecretKey)));
        Assert.True(await connection.ConnectAsync());
        var futures = connection.GetUserConnection(SymbolType.Future)!;
        var before = connection.Account.GetPosition(symbol)?.Quantity ?? 0;
        try
        {
            await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, OrderSide.Buy, DateTime.UtcNow) { Quantity = 0.001m }, "test");
            await ExchangeTestKit.WaitForAsync(() => connection.Account.GetPosition(symbol)?.Quantity == before + symbol.GetLongQuantity(0.001m), "the buy opened no long");
            chart.ActiveConnection = connection;
            var options = chart.GetRenderOptions(true)!;
            Assert.True(options.HasPosition);
            Assert.True(Math.Abs(options.PositionPnl) < 1m, $"PnL {options.PositionPnl} on a 0.001 BTC long");
        }
        finally
        {
            var left = (connection.Account.GetPosition(symbol)?.Quantity ?? 0) - before;
            if (left != 0)
                await futures.PlaceNewOrderAsync(new Order(string.Empty, symbol, OrderType.Market, left > 0 ? OrderSide.Sell : OrderSide.Buy, DateTime.UtcNow)
                    { Quantity = symbol.GetRealQuantity(Math.Abs(left)) }, "test");
            await ExchangeTestKit.RemoveConnectionAsync(connection);
            ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
        }
    }

    /// <summary>A disconnect and reconnect of the market data leaves the chart the socket status handlers it had, not one more per reconnect.</summary>
    [AvaloniaFact]
    public async Task Chart_MarketDataReconnected_AddsNoSocketStatusHandler()
    {
        var (window, chart, symbol) = await OpenChartAsync();
        var handlers = () => ((Delegate?)symbol.Owner.GetType().GetField("OnSocketStatusChanged", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(symbol.Owner))?.GetInvocationList().Count(d => d.Target == chart);
        // Set once the chart has taken (or, disconnected, dropped) its trade subscription and status handler.
        var subscribed = () => typeof(TradeApp.ViewModels.Docking.Documents.ChartViewModelNew).GetField("_tradesSubscribedSymbol", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart);
        var before = handlers();
        // The trading system's status messages for the symbol's market data, as it sends them on a disconnect and a reconnect.
        ProgramCore.BusService.SendMessage(TradingCore.TradingSystem, new ExchangeMarketDataConnectionStatusMessage(symbol.Owner, ConnectionStatus.Disconnecting));
        await ExchangeTestKit.WaitForAsync(() => subscribed() is null, "the chart never saw the disconnect");
        ProgramCore.BusService.SendMessage(TradingCore.TradingSystem, new ExchangeMarketDataConnectionStatusMessage(symbol.Owner, ConnectionStatus.Connected));
        await ExchangeTestKit.WaitForAsync(() => subscribed() is not null, "the chart never saw the reconnect");
        Assert.Equal(before, handlers());
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>A weekly chart's countdown to the next bar runs to the next Monday 00:00 UTC, where weekly candles start.</summary>
    [AvaloniaFact]
    public async Task Chart_WeeklyCountdown_EndsOnMonday()
    {
        var (window, chart, _) = await OpenChartAsync();
        var config = ProgramCore.ConfigManager.Chart;
        var show = config.ShowTimeToNext;
        try
        {
            config.ShowTimeToNext = true;
            chart.ChangeTimeFrame(KlineIntervalType.OneWeek);
            await ExchangeTestKit.WaitForAsync(() => chart.Klines.HistotyLoaded, "the weekly candles never load");
            var now = DateTime.UtcNow;
            chart.OwnerWindow!.BeforeRender(false, false);
            var left = (long)(now.Date.AddDays(7 - ((int)now.DayOfWeek + 6) % 7) - now).TotalSeconds;
            Assert.InRange((long)typeof(TradeApp.Windows.ChartNew.ChartWindowNew).GetField("time", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(chart.OwnerWindow)!, left - 60, left + 60);
        }
        finally
        {
            config.ShowTimeToNext = show;
            ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
        }
    }

    /// <summary>A visible panel of the chart draws its background in the theme's background colour.</summary>
    [AvaloniaFact]
    public async Task Chart_Panel_DrawsTheThemesBackground()
    {
        var (window, chart, _) = await OpenChartAsync();
        var panel = new TradeApp.Windows.ChartNew.Elements.PanelElement(chart.OwnerWindow!.RootArea.ChartArea) { Visible = true, Rect = new SKRect(0, 0, 20, 20) };
        var commands = new List<TradeApp.Controls.Render.Commands.IRenderCommand>();
        panel.BuildFrame(ref commands);
        var fill = commands.OfType<TradeApp.Controls.Render.Commands.DrawRectCommand>().Single();
        Assert.Equal(TradeApp.Windows.ChartNew.Settings.ThemeSettings.Instance.Global.BackColor,
            ((SKPaint)fill.GetType().GetField("paint", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(fill)!).Color);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>The main window's chart button opens a chart, and the symbol selector gives it the stand-in's BTCUSDT future; it waits for the first frame.</summary>
    private static async Task<(Dock.Model.Core.IDockWindow Window, TradeApp.ViewModels.Docking.Documents.ChartViewModelNew Chart, Symbol Symbol)> OpenChartAsync()
    {
        await StandInExchange.StartAsync();
        var exchange = TradingCore.ExchangeStorage[ExchangeType.Binance];
        Assert.True(await exchange.ConnectMarketDataAsync(null!, new CancellationTokenSource(TimeSpan.FromSeconds(15))));
        var symbol = exchange.SymbolStorage.GetSymbols(SymbolType.Future).Single(s => s.Name == "BTCUSDT");

        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var chart = manager.OpenChartNew(window)!;
        Dispatcher.UIThread.RunJobs();
        chart.SymbolsSelectorViewModel!.SelectedSymbol = new SymbolViewModel(symbol);
        Dispatcher.UIThread.RunJobs();
        for (var end = DateTime.UtcNow.AddSeconds(15); chart.OwnerWindow?.Options == null; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < end, "the chart builds no frame");
        }
        return (window, chart, symbol);
    }
}
