/*
 * Notification severity from Debug (0) up to Critical (4). The numbers rise with severity, so
 * comparing the integers also compares severity.
 */
using System.ComponentModel;

namespace TradeApp.Models.Notification;

public enum AppNotificationType
{
    [Description("NotificationTypeDebug")]
    Debug = 0,
    [Description("NotificationTypeInfo")]
    Info = 1,
    [Description("NotificationTypeWarning")]
    Warning = 2,
    [Description("NotificationTypeError")]
    Error = 3,
    [Description("NotificationTypeCritical")]
    Critical = 4,
}
