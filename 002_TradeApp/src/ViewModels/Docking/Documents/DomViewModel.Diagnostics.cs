using System.Globalization;
using System.Runtime.CompilerServices;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// The DOM's trade-action log: each user or hotkey action opens a scope (logged as requested), and
/// its outcome (blocked, dispatched, completed, failed) is logged with the scope's action name. The
/// pieces name the same scope and outcome under several names; each name here leads to one of them.
/// </summary>
internal sealed partial class DomViewModel
{
    internal sealed class DomLogScope : IDisposable
    {
        private readonly DomViewModel _owner;
        private readonly DomLogScope? _previous;

        internal DomLogScope(DomViewModel owner, string action, string? details)
        {
            _owner = owner;
            Action = action;
            _previous = owner._currentLogScope;
            owner._currentLogScope = this;
            LogManager.Logging(AppNotification.DomTradeActionRequested, Describe(owner, action, null, details));
        }

        internal string Action { get; }

        public void Dispose()
        {
            if (_owner._currentLogScope == this)
                _owner._currentLogScope = _previous;
        }
    }

    private DomLogScope? _currentLogScope;

    private static string Describe(DomViewModel owner, string? action, string? reason, string? details) =>
        $"window={owner.OwnerWindow?.ID} symbol={owner.Symbol?.Title} action={action ?? owner._currentLogScope?.Action}"
        + (reason == null ? string.Empty : $" reason={reason}")
        + (string.IsNullOrEmpty(details) ? string.Empty : $" {details}");

    private DomLogScope BeginUxAction(string action, string? details = null) => new(this, action, details);

    private DomLogScope BeginHotkeyOrderSendScope(string action, FormattableString? details = null) =>
        new(this, action, details?.ToString(CultureInfo.InvariantCulture));

    private DomLogScope RecordOperation(string action, FormattableString? details = null) =>
        BeginHotkeyOrderSendScope(action, details);

    private DomLogScope StartDiagnosticsActivity(string action, FormattableString? details) =>
        BeginHotkeyOrderSendScope(action, details);

    private void LogTradeBlocked(string reason, string? details = null) =>
        LogManager.Logging(AppNotification.DomTradeActionBlocked, Describe(this, null, reason, details));

    private void TraceOrderRejected(string reason, FormattableString? details = null) =>
        LogTradeBlocked(reason, details?.ToString(CultureInfo.InvariantCulture));

    private void SetOperationResult(string reason) => LogTradeBlocked(reason);

    private void LogBreakevenSkipped(string reason, FormattableString? details) => TraceOrderRejected(reason, details);

    private void TraceDomDecision(AppNotification notification, string? reason = null, FormattableString? details = null,
        Order? order = null, Exception? exception = null)
    {
        var text = details?.ToString(CultureInfo.InvariantCulture);
        if (order != null)
            text = $"order={order.ClientID} side={order.Side} type={order.Type} {text}".TrimEnd();
        LogManager.Logging(notification, Describe(this, null, reason, text), exception);
    }

    private void NotifyBreakevenResult(AppNotification notification, string? reason, FormattableString? details,
        Order? order, Exception? exception) => TraceDomDecision(notification, reason, details, order, exception);

    private void LogTradeAction(AppNotification notification, string reason) => TraceDomDecision(notification, reason);

    /// <summary>Static: the trading indicator it logs is shared by all DOMs.</summary>
    private static void LogEvent(AppNotification notification, string details) =>
        LogManager.Logging(notification, details);

    /// <summary>A state change the view shows no toast for: it is only written to the log, off the caller's thread.</summary>
    private Task LogIgnoredNotificationAsync(AppNotification notification, string details) =>
        Task.Run(() => LogEvent(notification, Describe(this, null, null, details)));
}
