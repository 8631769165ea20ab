using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Braroro.Enums;
using TradeApp.Core;
using TradeApp.Core.UserNotifications;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.Notification;
using TradeApp.Windows;

namespace TradeApp.Tests.Windows;

/// <summary>Toasts (job 22): a notification shown through a window's notifications manager.</summary>
public sealed class ToastTests
{
    [AvaloniaFact]
    public async Task ANotificationShowsAsAToastOverItsWindowWithItsTitleAndMessage()
    {
        await HeadlessSetup.SignInAsync();
        // log.AssertNone at the end expects nothing logged while the toast was built.
        using var log = new ViewLog();
        var host = new Window();
        host.Show();
        // Init runs before the manager is made, and the jobs let it finish.
        UserNotification.Init();
        Dispatcher.UIThread.RunJobs();
        using var manager = new UserNotificationsManager(host);

        manager.Show(new UserNotification("Order filled", "BTCUSDT 1 @ 100", NotificationType.Success));
        Dispatcher.UIThread.RunJobs();

        // The toast is a separate window owned by the host, so it is found among OwnedWindows.
        var toast = Assert.Single(host.OwnedWindows.OfType<NotificationWindow>());
        var texts = toast.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text).ToList();
        Assert.Contains("Order filled", texts);
        Assert.Contains("BTCUSDT 1 @ 100", texts);
        host.Close();
        log.AssertNone();
    }

    /// <summary>A notice's expiry outlasts the symbol and exchange set after it, as a large-print notice sets them.</summary>
    [Fact]
    public void ANoticesExpiryIsKeptByTheSymbolAndExchangeSetAfterIt()
    {
        var symbol = new Symbol("BTCUSDT", ExchangeType.Binance, SymbolType.Future);

        // Expiration is set first. WithSymbol and WithExchange after it must not replace the 7
        // seconds.
        var settings = new NotificationSettings(TradeApp.Core.Enums.NotificationType.Toast).WithExpiration(TimeSpan.FromSeconds(7))
            .WithSymbol(symbol).WithExchange(symbol.Exchange);

        Assert.Equal(TimeSpan.FromSeconds(7), settings.Expiration);
    }

    /// <summary>A notification that arrives while its window is hidden shows once the window is shown again.</summary>
    [AvaloniaFact]
    public async Task ANotificationForAHiddenWindowShowsWhenTheWindowShowsAgain()
    {
        await HeadlessSetup.SignInAsync();
        var host = new Window();
        host.Show();
        UserNotification.Init();
        Dispatcher.UIThread.RunJobs();
        using var manager = new UserNotificationsManager(host);
        // Hidden after the manager is made, so the notification arrives while the host is hidden.
        host.Hide();

        manager.Show(new UserNotification("Order filled", "BTCUSDT 1 @ 100", NotificationType.Success));
        Dispatcher.UIThread.RunJobs();
        host.Show();

        // The toast may appear only after the host is shown again, so the test polls for it.
        var toast = await HeadlessSetup.UntilAsync(() => host.OwnedWindows.OfType<NotificationWindow>().FirstOrDefault());
        Assert.Contains("Order filled", toast.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text));
        host.Close();
    }

    /// <summary>
    /// A listing's notice carries its symbol (NotificationSettings.WithSymbol), and a press on the
    /// notice starts the symbol's drag, which copies its title.
    /// </summary>
    [AvaloniaFact]
    public async Task APressOnAListingsNoticeCopiesItsSymbolsTitle()
    {
        await HeadlessSetup.SignInAsync();
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        Dispatcher.UIThread.RunJobs();
        var host = (Window)window.Host!;
        var symbol = new Symbol("NEWUSDT", ExchangeType.Binance, SymbolType.Future);

        ProgramCore.Notifier.Publish(AppNotification.SymbolListing,
            new NotificationSettings(TradeApp.Core.Enums.NotificationType.Toast).WithExchange(symbol.Exchange).WithSymbol(symbol), symbol.Title);
        // Other toasts may already belong to this window, so the last one is taken as the
        // listing's.
        var toast = await HeadlessSetup.UntilAsync(() => host.OwnedWindows.OfType<NotificationWindow>().LastOrDefault());
        // The point (200, 45) is taken to lie inside the toast, and a left press there starts the
        // symbol's drag.
        toast.MouseDown(new Point(200, 45), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();

        // The clipboard must hold the symbol's title, expected to be the bare NEWUSDT.
        Assert.Equal("NEWUSDT", await toast.Clipboard!.TryGetTextAsync());
        ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
    }
}
