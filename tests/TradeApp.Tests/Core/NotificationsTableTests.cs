using Avalonia.Headless.XUnit;
using Braroro.Enums;
using Microsoft.Data.Sqlite;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.UserNotifications;
using TradeApp.Models.Notification;
using TradeApp.Tests.Exchanges;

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
        // A notice of no exchange has no row.
        notices.Notify(new NotificationSettings(NotificationType.Table), "Saved");
        using (var exchanges = new ExchangeDBContext(path))
        {
            notices.SaveExceptionsSourceToDB(exchanges);
            exchanges.SaveChanges();
        }

        var restarted = new TableNotifier();
        using (var exchanges = new ExchangeDBContext(path))
            restarted.LoadExceptionsSourceFromDB(exchanges);

        var row = Assert.Single(restarted.NotificationRecords);
        Assert.Equal((ExchangeType.Bybit, "10006", "Too many visits", "rate-limits", true),
            (row.Exchange, row.ExceptionID, row.ExceptionMessage, row.Link, row.ShowLinkButton));
    }
}
