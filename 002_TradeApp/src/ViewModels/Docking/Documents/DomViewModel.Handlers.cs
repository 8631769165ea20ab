using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.PriceLevels;
using AvaloniaNotificationType = Avalonia.Controls.Notifications.NotificationType;
using static TradeApp.Core.ProgramCore;

namespace TradeApp.ViewModels.Docking.Documents;

/// <summary>
/// Handlers the DOM view model's pieces subscribe or post and that no piece holds: the posted
/// price-level refresh, the alert reset, the language change and the preview-mode message.
/// </summary>
internal sealed partial class DomViewModel
{
    /// <summary>
    /// Runs on the UI thread after a burst of price-level events posted from another thread: the
    /// flag is lowered first, so an event arriving during the refresh posts a new one.
    /// </summary>
    private void FlushPriceLevelChanged()
    {
        Interlocked.Exchange(ref _priceLevelFlushPosted, 0);
        OnPriceLevelChanged();
    }

    /// <summary>An alert reset on this DOM's symbol clears the tab's alerted state.</summary>
    private void ExchangeStorage_OnPriceLevelResetAlert(object? sender, PriceLevelEventArgs e)
    {
        if (!e.Symbol.Equals(Symbol))
            return;

        IsTabAlerted = false;
        _owner?.ResetAlertedState();
        DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
    }

    /// <summary>The texts the view model holds are localized, so a language change rebuilds them.</summary>
    private void Localizer_OnLanguageChanged(object? sender, string language)
    {
        UpdateTabTitle();
        UpdatePreviewMode();
        UpdateConnectionPreviewMode();
        RequestRenderOnUpdateSettings();
    }

    /// <summary>
    /// A trade asked for while the DOM is in preview mode places nothing: the user is told why with
    /// the preview title (no trading connection, not connected, trading not allowed...).
    /// </summary>
    private void ShowPreviewMessage()
    {
        LogTradeBlocked("PreviewMode", PreviewModeTitle);
        var text = string.IsNullOrEmpty(PreviewModeTitle) ? Localizer["DOMWarningTradingNotAllowed"] : PreviewModeTitle;
        Notifier.Publish(AppNotificationGroupType.Trading, AvaloniaNotificationType.Warning, text,
            new NotificationSettings(NotificationType.Toast));
    }
}
