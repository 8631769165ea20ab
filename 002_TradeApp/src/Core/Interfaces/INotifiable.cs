/*
 * Contract for an object that exposes a user notifications manager.
 */
using TradeApp.Core.UserNotifications;

namespace TradeApp.Core.Interfaces;

internal interface INotifiable
{
	UserNotificationsManager NotificationManager { get; }
}
