/*
 * Holds the immutable outcome of an exchange credential check: a status, and optionally a
 * notification value and message text describing why it failed.
 */
using TradeApp.Models.Notification;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem;

internal readonly struct CredentialValidationResult(
    ExchangeCredentialValidationStatus status,
    AppNotification? invalidReason = null,
    string? invalidNotificationMessage = null)
{
    public ExchangeCredentialValidationStatus Status { get; } = status;

    public AppNotification? InvalidReason { get; } = invalidReason;

    public string? InvalidNotificationMessage { get; } = invalidNotificationMessage;
}
