namespace TradeApp.Core.Bus.GeneralMessages;

/// <summary>
/// Hides the notification shown in every host window.
/// </summary>
internal sealed record HideAllNotificationMessage;

/// <summary>
/// Closes the hidden notifications of every main window.
/// </summary>
internal sealed record CloseHiddenNotificationMessage;
