using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Model.Core;
using TradeApp.Controls;
using TradeApp.Controls.MainWindow;
using TradeApp.Controls.Tables.Notifications.Notifications;
using TradeApp.Core;
using TradeApp.Tests.Windows;
using TradeApp.ViewModels.Tables.Notifications;
using Braroro.Enums;
using Microsoft.Data.Sqlite;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.SoundNotifications;
using TradeApp.Core.UserNotifications;
using TradeApp.Models.Notification;
using TradeApp.Tests.Exchanges;
using TradeApp.Tests.Exchanges.Binance;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Trading;

namespace TradeApp.Tests.Core;

/// <summary>
/// The notifications table: an exchange's notice becomes a row, kept in exchanges.db and shown
/// again after a restart on the same day.
/// </summary>
public sealed class NotificationsTableTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("core-notices-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    [AvaloniaFact]
    public void AnExchangesNoticeOfTodayIsShownAgainAfterARestart()
    {
        ExchangeTestKit.EnsureExchanges();
        var path = Path.Combine(_folder, ExchangeDBContext.DBFileName);
        var notices = new TableNotifier();
        notices.Notify(new NotificationSettings(NotificationType.Table).WithExchange(ExchangeType.Bybit).WithErrorCode(10006).WithKBAnchor("rate-limits"), "Too many visits");
        // A notice of no exchange has no row; one without a link is kept beside the others (the
        // same save writes the DOM's price levels and drawings).
        notices.Notify(new NotificationSettings(NotificationType.Table), "Saved");
        notices.Notify(new NotificationSettings(NotificationType.Table).WithExchange(ExchangeType.Binance), "Reconnected");
        using (var exchanges = new ExchangeDBContext(path))
        {
            notices.SaveExceptionsSourceToDB(exchanges);
            exchanges.SaveChanges();
        }

        var restarted = new TableNotifier();
        using (var exchanges = new ExchangeDBContext(path))
            restarted.LoadExceptionsSourceFromDB(exchanges);

        Assert.Equal(2, restarted.NotificationRecords.Count);
        var row = restarted.NotificationRecords.Single(r => r.Exchange == ExchangeType.Bybit);
        Assert.Equal((ExchangeType.Bybit, "10006", "Too many visits", "rate-limits", true),
            (row.Exchange, row.ExceptionID, row.ExceptionMessage, row.Link, row.ShowLinkButton));
    }

    /// <summary>Switching to another tab and back attaches the table again after its window let go
    /// of the view model: the table keeps its column headers.</summary>
    [AvaloniaFact]
    public async Task TheTableKeepsItsColumnHeadersAfterAnotherTabWasShown()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (MainWindow)window.Host!;
        var menu = host.GetVisualDescendants().OfType<MenuPanel>().Single();
        foreach (var name in new[] { "ExceptionsMenuItem", "PositionsMenuItem" })
        {
            HeadlessSetup.Click(menu.TablesButton);
            var tables = host.OwnedWindows.OfType<ContextMenuWindow>().Single(x => x.Status == ContextMenuWindow.ContextMenuStatus.Open);
            HeadlessSetup.Click(tables.GetVisualDescendants().OfType<ContextMenuItem>().Single(x => x.Name == name).MainBtn);
        }
        var notifications = ProgramCore.DockingManager.GetFactory().FindAllWindowDocuments(window.Layout).OfType<NotificationsTableViewModel>().Single();
        var dock = (IDock)notifications.Owner!;
        var other = dock.ActiveDockable;

        dock.ActiveDockable = notifications;
        Dispatcher.UIThread.RunJobs();
        dock.ActiveDockable = other;
        Dispatcher.UIThread.RunJobs();
        dock.ActiveDockable = notifications;
        Dispatcher.UIThread.RunJobs();

        var headers = host.GetVisualDescendants().OfType<NotificationsTable>().Single().GetVisualDescendants()
            .OfType<ContentControl>().Where(x => x.GetType().Name == "DataGridColumnHeader").Select(x => (x.Content as TextBlock)?.Text);
        Assert.Contains("NotificationColumnTitle", headers);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>
    /// A symbol that lists on a first start is a row of the table: the tables' listing offsets (read
    /// by the notice) take the notification settings' on-listing time frame when the layout holds none
    /// (they took a five-minute offset alone, so no notice came at the listing).
    /// </summary>
    [AvaloniaFact]
    public async Task ASymbolThatListsOnAFirstStartIsARow()
    {
        await StandInExchange.StartAsync();
        HeadlessSetup.ForgetSavedLayout();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        // The notices' processor, as the program's notification provider makes it when it starts (Initialize).
        using var processor = new NotificationsProcessor();
        var listed = ListAsTheSocketDoes("FIRSTLISTUSDT", ExchangeType.Binance, SymbolType.Future, DateTime.UtcNow.Ticks);

        // (its notice had no text, which a table row and a toast take for a notice that is not shown)
        var notice = NotificationService.GetNotificationMessage(AppNotificationInfoAttribute.GetAttribute(AppNotification.SymbolListing), listed.Title);
        Assert.NotNull(notice);
        await ExchangeTestKit.WaitForAsync(() => ProgramCore.Notifier.TableNotifier.NotificationRecords.ToArray().Any(r => r.Exchange == ExchangeType.Binance && r.ExceptionMessage == notice),
            "no listing notice");
        listed.Owner.Storage.Remove(listed);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>
    /// One listing of a symbol on a market is one row, whichever way it comes: the listing sockets of
    /// Binance and of its Braroro link (both fed by Binance's market data) list their pre-trading symbol
    /// with the exchange's listing time (long.MaxValue from Binance's spot exchange info), and the listing
    /// stream, whose check found it pre-trading just before, then lists it with its own listing time.
    /// </summary>
    [AvaloniaFact]
    public async Task ASymbolListedByTheSocketsAndTheStreamIsOneRow()
    {
        await StandInExchange.StartAsync();
        HeadlessSetup.ForgetSavedLayout();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        // (the symbol's title is its name)
        var notice = NotificationService.GetNotificationMessage(AppNotificationInfoAttribute.GetAttribute(AppNotification.SymbolListing), "ONCELISTUSDT");
        int Rows() => ProgramCore.Notifier.TableNotifier.NotificationRecords.ToArray().Count(r => r.ExceptionMessage == notice);
        var before = Rows();
        var stored = new[] { ExchangeType.Binance, ExchangeType.BinanceBraroro }
            .Select(exchange => ListAsTheSocketDoes("ONCELISTUSDT", exchange, SymbolType.Spot, long.MaxValue)).ToList();

        // The stream's listing, as SymbolsManager.ProcessMessage hands it on: stored, then raised.
        var streamed = new Symbol("ONCELISTUSDT", ExchangeType.Binance, SymbolType.Spot);
        stored[0].Map(streamed);
        streamed.ListingTime = DateTime.UtcNow.Ticks;
        stored[0].Owner.AddSymbols([streamed], SymbolType.Spot, SymbolsStorageInsertMode.AddSingle);
        TradingCore.SymbolsManager.RaiseListing(stored[0]);

        await ExchangeTestKit.WaitForAsync(() => Rows() > before, "no listing notice");
        await Task.Delay(1000);
        Assert.Equal(before + 1, Rows());
        foreach (var symbol in stored)
            symbol.Owner.Storage.Remove(symbol);
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }

    /// <summary>
    /// A pre-trading symbol stored, then listed as the connector's listing socket lists it on its first
    /// trade; the symbol the storage then holds.
    /// </summary>
    private static Symbol ListAsTheSocketDoes(string name, ExchangeType exchange, SymbolType type, long listingTime)
    {
        var provider = TradingCore.ExchangeStorage[exchange].MarketDataProvider[type];
        var pending = new Symbol(name, exchange, type)
        {
            TickSize = 0.01m, StepSize = 0.01m, BaseAsset = name[..^"USDT".Length], QuoteAsset = "USDT", Status = TradeStatus.PreTrading, ListingTime = listingTime,
        };
        pending.Initialize(provider);
        provider.Storage.AddRange([pending], type, SymbolsStorageInsertMode.AddSingle);
        var listed = new Symbol(name, exchange, type);
        pending.Map(listed);
        listed.Status = TradeStatus.Trading;
        provider.Storage.AddRange([listed], type, SymbolsStorageInsertMode.Modify);
        return provider.Storage[name, type]!;
    }
}
