using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TradeApp.Core.UserNotifications;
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
        using var log = new ViewLog();
        var host = new Window();
        host.Show();
        UserNotification.Init();
        Dispatcher.UIThread.RunJobs();
        using var manager = new UserNotificationsManager(host);

        manager.Show(new UserNotification("Order filled", "BTCUSDT 1 @ 100", NotificationType.Success));
        Dispatcher.UIThread.RunJobs();

        var toast = Assert.Single(host.OwnedWindows.OfType<NotificationWindow>());
        var texts = toast.GetVisualDescendants().OfType<TextBlock>().Select(x => x.Text).ToList();
        Assert.Contains("Order filled", texts);
        Assert.Contains("BTCUSDT 1 @ 100", texts);
        host.Close();
        log.AssertNone();
    }
}
