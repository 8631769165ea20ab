namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// A new chart kline began (the clock's second tick); it carries no data.
/// </summary>
internal readonly struct NewKlineNotificationMessage;
