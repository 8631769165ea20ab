using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Controls.Docking.Tabs;
using TradeApp.Core;
using TradeApp.Models.TradingSystem;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.TradingSystem;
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

        var tab = ((Window)window.Host!).GetVisualDescendants().OfType<ChartTabNew>().Single();
        Assert.Contains(tab.GetVisualDescendants().OfType<TextBlock>(), x => x.Text == symbol.Title);
        for (var end = DateTime.UtcNow.AddSeconds(15); chart.OwnerWindow?.Options == null; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < end, "the chart builds no frame");
        }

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
        ((Window)window.Host!).Close();
    }
}
