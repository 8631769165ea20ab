/*
 * Defines credential validation for an exchange, plus a shared helper that turns an exception from
 * a validation request into an Invalid result while logging it and, in most cases, notifying the
 * user.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Exchanges;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Interfaces;

internal interface ISecureConnection
{
    Task<CredentialValidationResult> IsValidAsync(ExchangeCredential credential, CancellationTokenSource cancellationToken);

    /// <summary>
    /// Checks run in a fixed order: the exact non-ASCII header message first, then a configured
    /// proxy, then a generic server fallback. Every path returns Invalid. A proxy failure is only
    /// logged, with no toast.
    /// </summary>
    internal static CredentialValidationResult ProcessConnectionException(Exception ex, ExchangeProxy? proxy, bool hasPassPhrase = false)
    {
        // The ordinal exact match means any differently worded message falls through to the proxy
        // or server branch.
        if (string.Equals(ex.Message, "Request headers must contain only ASCII characters.", StringComparison.Ordinal))
        {
            // When a passphrase is present, the non-ASCII header is attributed to the passphrase;
            // otherwise it is reported as a forbidden credential request.
            AppNotification notification = hasPassPhrase ? AppNotification.PassphraseCyrillic : AppNotification.CredentialRequestForbidden;
            ProgramCore.Notifier.PublishToast(notification);
            ProgramCore.LogManager.Logging(notification, ex);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, notification);
        }

        if (proxy is not null)
        {
            ProgramCore.LogManager.Logging(AppNotification.ProxyNotAvailable, new object[] { proxy.ToString() }, ex);
            return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ProxyNotAvailable);
        }

        ProgramCore.Notifier.PublishToast(AppNotification.ServerNotAvailable);
        ProgramCore.LogManager.Logging(AppNotification.ServerNotAvailable, ex);
        return new CredentialValidationResult(ExchangeCredentialValidationStatus.Invalid, AppNotification.ServerNotAvailable);
    }
}
