namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Stops the sound or voice preview that is playing; it carries no data.
/// </summary>
internal readonly struct StopPreviewNotificationMessage;
