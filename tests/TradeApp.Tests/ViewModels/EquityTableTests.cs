using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveChartsCore.SkiaSharpView.Avalonia;
using TradeApp.Controls;
using TradeApp.Controls.MainWindow;
using TradeApp.Controls.Tables.TradingTables.Equity;
using TradeApp.Core;
using TradeApp.Tests.Windows;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// The equity table (job 11): opened from the tables menu, its view hands its chart to the view model, which
/// puts its time and profit axes and its three running-total lines (net, gross, fee) on it.
/// </summary>
public sealed class EquityTableTests
{
    [AvaloniaFact]
    public async Task TheEquityItemOpensATableWhoseChartCarriesTheViewModelsAxesAndLines()
    {
        var (host, view) = await OpenEquityTableAsync();
        var viewModel = Assert.IsType<EquityTableViewModel>(view.DataContext);
        var chart = view.GetVisualDescendants().OfType<CartesianChart>().Single();
        Assert.Single(chart.XAxes);
        Assert.Single(chart.YAxes);
        Assert.Equal([viewModel.NetPnLPoints, viewModel.GrossPnLPoints, viewModel.FeePoints],
            chart.Series.Select(x => x.Values));
        ProgramCore.DockingManager.GetFactory().RemoveWindow(host.ViewModel!);
    }

    /// <summary>
    /// A day whose running total stays under one (results of a few thousandths, net and gross, no
    /// fee): the profit axis the chart draws labels its separators with their values, each its own,
    /// not "0" and "-0.01" over and over.
    /// </summary>
    [AvaloniaFact]
    public async Task TheProfitAxisLabelsValuesUnderOneApart()
    {
        var (host, view) = await OpenEquityTableAsync();
        var viewModel = (EquityTableViewModel)view.DataContext!;
        var chart = view.GetVisualDescendants().OfType<CartesianChart>().Single();

        foreach (var (x, y) in new[] { (0, 0), (1, -0.0031), (2, -0.0132) })
        {
            viewModel.NetPnLPoints.Add(new LiveChartsCore.Defaults.ObservablePoint(x, y));
            viewModel.GrossPnLPoints.Add(new LiveChartsCore.Defaults.ObservablePoint(x, y));
            viewModel.FeePoints.Add(new LiveChartsCore.Defaults.ObservablePoint(x, 0));
        }
        for (var frame = 0; frame < 5; frame++)
        {
            chart.InvalidateVisual();
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(50);
        }

        // The separators the chart measured and drew (LiveChartsCore keeps them per chart, by value).
        var axis = chart.YAxes.Single();
        var field = axis.GetType().BaseType!.GetField("activeSeparators", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var labels = ((System.Collections.IDictionary)field.GetValue(axis)!).Values.Cast<System.Collections.IDictionary>()
            .SelectMany(x => x.Values.Cast<LiveChartsCore.Kernel.Helpers.IVisualSeparator>())
            .Select(x => ((LiveChartsCore.Drawing.BaseLabelGeometry)x.Label!).Text).Where(x => x.Length > 0).ToList();
        Assert.True(labels.Count > 2 && labels.Distinct().Count() == labels.Count, string.Join(" | ", labels));
        ProgramCore.DockingManager.GetFactory().RemoveWindow(host.ViewModel!);
    }

    /// <summary>Opens the equity table from the tables menu of a new main window, as a user does.</summary>
    private static async Task<(MainWindow Host, EquityTable View)> OpenEquityTableAsync()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (MainWindow)window.Host!;
        HeadlessSetup.Click(host.GetVisualDescendants().OfType<MenuPanel>().Single().TablesButton);
        var tables = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
        HeadlessSetup.Click(tables.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == "EquityMenuItem").MainBtn);
        return (host, await HeadlessSetup.UntilAsync(() => host.GetVisualDescendants().OfType<EquityTable>().FirstOrDefault(x => x.IsLoaded)));
    }
}
