/*
 * Sorts app notifications into System, Auth, Trading, Exchange and Network groups. Each member
 * carries a Description string that can be read through System.ComponentModel.
 */
using System.ComponentModel;

namespace TradeApp.Models.Notification;

internal enum AppNotificationGroupType
{
    [Description("NotificationGroupTypeSystem")]
    System = 0,
    [Description("NotificationGroupTypeAuth")]
    Auth = 1,
    [Description("NotificationGroupTypeTrading")]
    Trading = 2,
    [Description("NotificationGroupTypeExchange")]
    Exchange = 3,
    [Description("NotificationGroupTypeNetwork")]
    Network = 4,
}
