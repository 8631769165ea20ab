using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Controls;
using TradeApp.Controls.MainWindow;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.ViewModels.Tables.Watchlist;
using TradeApp.ViewModels;
using TradeApp.Windows.MainWindow.Commands;
using TradeApp.Windows.Tables;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The main window's menu panel (jobs 4, 9, 10, 11, 13, 14): its DOM, chart and quotes buttons and each
/// item of the tables menu its tables button opens put their document into the active tab, in the
/// order clicked.
/// </summary>
public sealed class TablesMenuTests
{
    /// <summary>
    /// Each pick goes into the active tab, so the expected document order below is the click order:
    /// DOM, chart, quotes, then the tables menu items in list order.
    /// </summary>
    [AvaloniaFact]
    public async Task TheMenuPanelsButtonsAndTablesMenuOpenTheirDocumentsIntoTheActiveTab()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (MainWindow)window.Host!;
        var menu = host.GetVisualDescendants().OfType<MenuPanel>().Single();

        HeadlessSetup.Click(menu.DOMButton);
        HeadlessSetup.Click(menu.ChartButton);
        HeadlessSetup.Click(menu.QuotesButton);
        // These are the menu items' own names. The exceptions item is expected to give a
        // notifications table, and the price level alerts item the alerts view model.
        string[] items = ["FinResultsMenuItem", "PositionsMenuItem", "OrdersMenuItem", "DealsMenuItem", "EquityMenuItem",
            "ListingsMenuItem", "PriceLevelAlertsMenuItem", "ExceptionsMenuItem", "TradeTapeCaption"];
        foreach (var name in items)
        {
            // The tables button is clicked again on every pass, and the Single below expects
            // exactly one open menu each time.
            HeadlessSetup.Click(menu.TablesButton);
            var tables = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
            HeadlessSetup.Click(tables.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == name).MainBtn);
        }

        var documents = ProgramCore.DockingManager.GetFactory().FindAllWindowDocuments(window.Layout);
        Assert.Equal(
            [typeof(DomViewModel), typeof(ChartViewModelNew), typeof(WatchlistViewModel), typeof(FinResultsTableViewModel),
             typeof(PositionsTableViewModel), typeof(OrdersTableViewModel), typeof(DealsTableViewModel), typeof(EquityTableViewModel),
             typeof(ListingsTableViewModel), typeof(AlertsWindowViewModel), typeof(NotificationsTableViewModel), typeof(TradeTapeViewModel)],
            documents.Select(x => x.GetType()));
        // The docking manager is shared, so the start window is removed to keep its documents from
        // later tests.
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>Job 11: the positions table's hot key opens the tables widget on the positions table.</summary>
    [AvaloniaFact]
    public async Task ThePositionsTablesHotKeyOpensTheTablesWidgetOnIt()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();

        // Runs the hot key's command directly, with the start window's view model as its target.
        ProgramCore.HotKeysManager[typeof(OpenPositionsTableCommand)].Command.Execute(new HotkeyCommandArgs((MainWindowViewModel)window, true));
        // The widget is shown through the dispatcher, so queued jobs run before it is looked up.
        Dispatcher.UIThread.RunJobs();

        var widget = Assert.IsType<TradingTablesWindow>(TradeApp.MainWindow.TablesWidget);
        Assert.True(widget.IsVisible);
        Assert.Equal(TableType.Positions, widget.ViewModel!.SelectedTable);
        // The widget and the window both go, so no open window reaches the next test.
        widget.Close();
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }
}
