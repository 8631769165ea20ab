using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using TradeApp.Controls;
using TradeApp.Controls.Tables;
using TradeApp.Controls.MainWindow;
using TradeApp.Controls.Tables.Notifications.Alerts;
using TradeApp.Core;
using Braroro.Enums;
using TradeApp.Models.TradingSystem.PriceLevels;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Windows;
using TradeApp.TradingSystem;
using TradeApp.ViewModels.Tables.Notifications;
using TradeApp.Windows;
using DashStyle = TradeApp.Core.Enums.DashStyle;

namespace TradeApp.Tests.ViewModels;

/// <summary>
/// Price alerts table (job 13): a symbol's signal level is listed among the active alerts, and once
/// it fires (as the trading system reports it through ExchangeStorage) among the triggered ones.
/// </summary>
public sealed class AlertsTests
{
    [AvaloniaFact]
    public async Task ASignalLevel_IsListedActive_AndOnceFired_Triggered()
    {
        await HeadlessSetup.SignInAsync();
        var symbol = await ExchangeTestKit.StandInSpotAsync("ETHUSDT");
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Spot, PriceLevelType.Signal, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, false, false, symbol.TickSizeCount, DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        var alerts = new AlertsWindowViewModel();
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ActiveAlertsViewModel.HasRecords, "the level is not listed among the active alerts");
        Assert.False(alerts.ExecutedAlertsViewModel.HasRecords);

        Assert.True(level.TryActivate(DateTime.UtcNow));
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level);
        Dispatcher.UIThread.RunJobs();
        Assert.True(alerts.ExecutedAlertsViewModel.HasRecords, "the fired level is not listed among the triggered alerts");
        // The alerts let go of the levels' events before the removal goes through the trading system's loop: their handler
        // waits on this test's dispatcher, which is gone once the test ends (the loop then stops for the tests after).
        alerts.Dispose();
        symbol.PriceLevels.Remove([level]);
    }

    /// <summary>Switching to another tab and back shows the alerts window again with the context it
    /// lost on leaving: its tables list the alerts again, and one that fires later too.</summary>
    [AvaloniaFact]
    public async Task TheTablesListTheAlertsAfterAnotherTabWasShown()
    {
        await HeadlessSetup.SignInAsync();
        var symbol = await ExchangeTestKit.StandInSpotAsync("ETHUSDT");
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Spot, PriceLevelType.Signal, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, false, false, symbol.TickSizeCount, DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (MainWindow)window.Host!;
        var menu = host.GetVisualDescendants().OfType<MenuPanel>().Single();
        // The alerts open in the active tab, then the positions take it.
        foreach (var name in new[] { "PriceLevelAlertsMenuItem", "PositionsMenuItem" })
        {
            HeadlessSetup.Click(menu.TablesButton);
            var tables = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
            HeadlessSetup.Click(tables.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == name).MainBtn);
        }
        var factory = ProgramCore.DockingManager.GetFactory();
        var alerts = factory.FindAllWindowDocuments(window.Layout).OfType<AlertsWindowViewModel>().Single();
        ((IDock)alerts.Owner!).ActiveDockable = alerts;
        Dispatcher.UIThread.RunJobs();
        int Listed<T>() where T : BaseTable => host.GetVisualDescendants().OfType<T>().Single().DataGrid.ItemsSource?.Cast<object>().Count() ?? 0;

        Assert.Equal(1, Listed<ActiveAlertsTable>());
        Assert.True(level.TryActivate(DateTime.UtcNow));
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((0, 1), (Listed<ActiveAlertsTable>(), Listed<ExecutedAlertsTable>()));
        factory.RemoveWindow(window);
        symbol.PriceLevels.Remove([level]);
    }

    /// <summary>Clearing the active alerts in one panel clears the active alerts in the others too, not the triggered
    /// ones another panel shows, and keeps the triggered alerts' history.</summary>
    [AvaloniaFact]
    public async Task ClearingTheActiveAlerts_KeepsTheTriggeredOnes()
    {
        await HeadlessSetup.SignInAsync();
        var symbol = await ExchangeTestKit.StandInSpotAsync("ETHUSDT");
        // A repeatable level stays active once fired, and its trigger is listed and kept in the history.
        var level = new PriceLevel(Guid.NewGuid(), symbol.Name, ExchangeType.Binance, SymbolType.Spot, PriceLevelType.Signal, DateTime.UtcNow, 100.5m,
            Colors.Red, 1, true, false, symbol.TickSizeCount, DashStyle.Solid);
        symbol.PriceLevels.Add(level);
        // The panel showing the triggered alerts is built first, so it takes the clear before the other.
        var triggered = new AlertsWindowViewModel();
        var active = new AlertsWindowViewModel { IsActiveTableSelected = true };
        Assert.True(level.TryActivate(DateTime.UtcNow));
        TradingCore.ExchangeStorage.RaisePriceLevelAlerted(symbol, level);
        Dispatcher.UIThread.RunJobs();
        var owner = new Window();
        owner.Show();
        active.OwnerControl = owner;

        active.ClearAlertsCommand.Execute().Subscribe();
        HeadlessSetup.Click((await HeadlessSetup.UntilAsync(() => owner.OwnedWindows.OfType<MessageBox>().FirstOrDefault())).YesButton);
        await HeadlessSetup.UntilAsync(() => active.ActiveAlertsViewModel.HasRecords ? null : active);
        Assert.True(triggered.ExecutedAlertsViewModel.HasRecords, "the other panel's triggered alerts were cleared");
        var kept = Assert.Single(TradingCore.ExchangeStorage.ExecutedAlertsHistorySource, x => x.Source == level);
        triggered.Dispose();
        active.Dispose();
        owner.Close();
        TradingCore.ExchangeStorage.RaiseHistoryExecutedPriceLevelsRemoved([kept.ID]);
        symbol.PriceLevels.Remove([level]);
    }

    /// <summary>Unticking the price/volume column in the team alerts' column list hides that column: the table
    /// reports the property the column's visibility is bound to.</summary>
    [AvaloniaFact]
    public async Task TheTeamAlertsPriceVolumeColumnHidesWhenUnticked()
    {
        await HeadlessSetup.SignInAsync();
        var team = new TeamAlertsTableViewModel();
        var raised = new List<string?>();
        team.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        var column = team.TableVisibilityViewModel.Source.Single(x => x.Name == "PriceVolumeString");
        column.IsVisible = false;
        team.TableVisibilityViewModel.TableViewModel.UpdateVisibility(column.Name);

        Assert.False(team.IsPriceVolumeVisible);
        Assert.Contains(nameof(team.IsPriceVolumeVisible), raised);
    }
}
