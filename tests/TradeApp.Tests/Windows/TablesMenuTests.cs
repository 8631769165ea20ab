using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.ViewModels.Tables.TradingTables;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The main window's Quotes and Tables menu items (jobs 9, 10, 11, 13, 14): each opens its document
/// into the active tab of the main window, in the order opened.
/// </summary>
public sealed class TablesMenuTests
{
    [AvaloniaFact]
    public async Task EachTableOpensIntoTheActiveTabOfTheMainWindow()
    {
        await HeadlessSetup.SignInAsync();
        var manager = ProgramCore.DockingManager;
        var window = manager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<WatchlistViewModel>(manager.OpenQuotes(window));
        Assert.IsType<TradeTapeViewModel>(manager.OpenTradeTape(window));
        manager.OpenPositionsTable(window);
        manager.OpenOrdersTable(window);
        manager.OpenDealsTable(window);
        manager.OpenEquityTable(window);
        manager.OpenFinResultsTable(window);
        manager.OpenAlertsTable(window);
        manager.OpenNotificationsTable(window);
        Dispatcher.UIThread.RunJobs();

        var documents = manager.GetFactory().FindAllWindowDocuments(window.Layout);
        Assert.Equal(
            [typeof(WatchlistViewModel), typeof(TradeTapeViewModel), typeof(PositionsTableViewModel), typeof(OrdersTableViewModel),
             typeof(DealsTableViewModel), typeof(EquityTableViewModel), typeof(FinResultsTableViewModel), typeof(AlertsWindowViewModel),
             typeof(NotificationsTableViewModel)],
            documents.Select(x => x.GetType()));
        (window.Host as Window)?.Close();
    }
}
