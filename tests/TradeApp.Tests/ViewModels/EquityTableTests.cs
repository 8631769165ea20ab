using Avalonia.Controls;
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
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (MainWindow)window.Host!;
        var menu = host.GetVisualDescendants().OfType<MenuPanel>().Single();
        HeadlessSetup.Click(menu.TablesButton);
        var tables = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
        HeadlessSetup.Click(tables.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == "EquityMenuItem").MainBtn);

        var view = await HeadlessSetup.UntilAsync(() => host.GetVisualDescendants().OfType<EquityTable>().FirstOrDefault(x => x.IsLoaded));
        var viewModel = Assert.IsType<EquityTableViewModel>(view.DataContext);
        var chart = view.GetVisualDescendants().OfType<CartesianChart>().Single();
        Assert.Single(chart.XAxes);
        Assert.Single(chart.YAxes);
        Assert.Equal([viewModel.NetPnLPoints, viewModel.GrossPnLPoints, viewModel.FeePoints],
            chart.Series.Select(x => x.Values));
        host.Close();
    }
}
