using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DynamicData;
using Serilog.Context;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Timers;
using TradeApp.Controls;
using TradeApp.Controls.DOM;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.Extensions;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Logger;
using TradeApp.Core.Render;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.Models.TradingSystem.Args;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Indicators;
using TradeApp.Windows.DOM.Messages;
using Braroro.Enums;
using Exception = System.Exception;
using Order = TradeApp.Models.TradingSystem.Order;
using Point = Avalonia.Point;
using Size = Avalonia.Size;
using Timer = System.Timers.Timer;

namespace TradeApp.ViewModels.Docking.Documents;
internal sealed partial class DomViewModel : RenderContextBase, IAssetListener, IWindowViewModel, IBusSender, IRenderObjectModel, IHasConnection, IBusListener, IDockTabProvider, ILinkListener, ILinkSender, ISymbolsSelector, ITickListener, IOrderBookListener, IOrderListener, IPositionListener, IBannedStatusListener, IBatchTickersListener, IFundingInfoListener, IMarkPriceListener, IAuctionInfoListener, IPropBraroroPortfolioListener {

    #region Все что связано с DOM меню

    private void MenuScale_MenuClosed(object sender, RoutedEventArgs e) {
        var contextMenu = sender as ContextMenuWindow;
        // Handlers are detached on close so reopening the menu does not stack duplicate
        // subscriptions.
        contextMenu.OnHide -= MenuScale_MenuClosed;
        contextMenu.Opened -= OnScaleContextMenuOpened;

        decimal currentScaleValue = UserSettings.ScalesViewMode == DOMScalesViewMode.Percent ? UserSettings.ScalePercent : UserSettings.ScalePrice;
        // The stored value is parsed with the invariant culture and the edited value with the
        // current culture, so comma decimals typed by the user still compare correctly. Nothing is
        // applied when the popup closes without an edit (ScalePriceTemp null).
        if (ScalePriceTemp != null && (ScalesViewModeTemp != UserSettings.ScalesViewMode || Convert.ToDecimal(currentScaleValue, CultureInfo.InvariantCulture) != Convert.ToDecimal(ScalePriceTemp, CultureInfo.CurrentCulture))) {
            IsScaleChanged = true;
            // ScalePriceTemp is already non-null inside this branch, so this fallback never
            // changes it here.
            ScalePriceTemp ??= UserSettings.ScalePrice;
            UserSettings.ScalesViewMode = ScalesViewModeTemp;
            ChangeScalePrice(ScalePriceTemp, forceSaving: true);
            // After a scale change the ladder is re-centred so the current price stays in view.
            ProgramCore.BusService.SendMessage(this, this, default(DomCenteringMessage));
        }

        ProgramCore.HotKeysManager.SetState(true, "DOM.Scale.Deactivation");

        // This flag is set when a popup opens and cleared here; every close handler resets it so
        // the DOM does not stay flagged as having a menu open.
        _hotkeysDisabledByPopup = false;
        // Clearing the temporary value stops the next open from comparing against a stale edit.
        ScalePriceTemp = null;
    }

    private void MenuLeverages_MenuOpened(object sender, EventArgs e) {
        _hotkeysDisabledByPopup = true;
        ProgramCore.HotKeysManager.SetState(false, "DOM.Leverages.Activation");

        // The popup is looked up by type among the panel children; if none is present the open
        // hook is simply skipped.
        if (((sender as ContextMenuWindow).ControlsPanel as Panel).Children.FirstOrDefault(c => c is DOMLeveragesPopup) is DOMLeveragesPopup leveragesPopup)
            leveragesPopup.OnPopupOpen();
    }


    private void MenuLeverages_MenuClosed(object sender, RoutedEventArgs e) {
        var contextMenu = sender as ContextMenuWindow;
        contextMenu.OnHide -= MenuLeverages_MenuClosed;
        contextMenu.Opened -= MenuLeverages_MenuOpened;

        ProgramCore.HotKeysManager.SetState(true, "DOM.Leverages.Deactivation");
        _hotkeysDisabledByPopup = false;
    }

    private void MenuTeamAlerts_MenuOpened(object sender, EventArgs e) {
        _hotkeysDisabledByPopup = true;
        ProgramCore.HotKeysManager.SetState(false, "DOM.TeamAlerts.Activation");
    }

    private void MenuTeamAlerts_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e) {
        // Only window bounds changes reposition the menu, so it follows resizing without reacting
        // to other property changes.
        if (string.Equals(e.Property.Name, nameof(Avalonia.Controls.Window.Bounds), StringComparison.OrdinalIgnoreCase))
            UpdateTeamAlertsMenuPosition(sender as ContextMenuWindow);
    }

    private void MenuTeamAlerts_MenuClosed(object sender, RoutedEventArgs e) {
        var contextMenu = sender as ContextMenuWindow;
        // -1 clears the highlighted price and volume alert, and the background is redrawn to drop
        // the highlight.
        CurrentPriceAlert = CurrentVolumeAlert = -1L;
        OwnerWindow?.UpdateBackground();
        contextMenu.OnHide -= MenuTeamAlerts_MenuClosed;
        contextMenu.PropertyChanged -= MenuTeamAlerts_PropertyChanged;
        contextMenu.Opened -= MenuTeamAlerts_MenuOpened;

        ProgramCore.HotKeysManager.SetState(true, "DOM.TeamAlerts.Deactivation");
        _hotkeysDisabledByPopup = false;
    }


    private void MenuVolumeEdit_MenuOpened(object sender, EventArgs e) {
        _hotkeysDisabledByPopup = true;
        ProgramCore.HotKeysManager.SetState(false, "DOM.VolumeEdit.Activation");
    }

    private void MenuVolumeEdit_MenuClosed(object sender, RoutedEventArgs e) {
        try {
            if (sender is not ContextMenuWindow contextMenu) {
                return;
            }

            contextMenu.OnHide -= MenuVolumeEdit_MenuClosed;
            contextMenu.Opened -= MenuVolumeEdit_MenuOpened;
            // The close handler expects the popup to be present; edits are committed on close
            // rather than per keystroke.
            var volumeEditPopup = contextMenu.ControlsPanel.Children.FirstOrDefault(c => c is DOMVolumeEditPopup) as DOMVolumeEditPopup;
            volumeEditPopup.ViewModel.Apply();
            ProgramCore.HotKeysManager.SetState(true, "DOM.VolumeEdit.Deactivation");
        } finally {
            _hotkeysDisabledByPopup = false;
        }
    }

    #endregion

    #region Audit

    private DomActionAuditScope BeginDomActionAudit(string actionName, FormattableString values = null) {
        // Only the outermost action in a nested chain becomes primary; inner calls reuse its name
        // and id, so one user action logs a single request under one correlation id.
        bool isPrimary = _auditActionName is null;

        if (isPrimary) {
            _auditActionName = actionName;
            _auditActionId = Guid.NewGuid();
            LogDomTradingAction(AppNotification.DomTradeActionRequested, actionValues: values);
        }

        // Dispose resets the action name only for the primary scope, which ends the correlation
        // for the outer action.
        return new DomActionAuditScope(this, isPrimary);
    }

    private void LogDomActionRefusal(string reason, FormattableString values = null) {
        LogDomTradingAction(AppNotification.DomTradeActionBlocked, reason, values);
    }

    private void LogDomTradingAction(AppNotification notification,
                                     string reason = null,
                                     FormattableString actionValues = null,
                                     Order order = null,
                                     Exception exception = null) {
        try {
            var symbol = Symbol;
            var connection = ActiveConnection;
            var userConnection = symbol is null ? null : connection?.GetUserConnection(symbol.Type);
            var account = connection?.Account;
            var position = symbol is null ? null : account?.GetPosition(symbol);

            // The invariant culture keeps numbers and dates in the audit line the same across user
            // locales. Nulls print as empty, and the action and reason print "None".
            var details = string.Format(CultureInfo.InvariantCulture,
                "action={0} actionId={1} reason={2} domId={3} symbol={4} exchange={5} symbolType={6} " +
                "connectionId={7} connectionStatus={8} canTrade={9} indicator={10} previewMode={11} " +
                "connectionPreviewMode={12} currentPrice={13} bestBid={14} bestAsk={15} positionQuantity={16} " +
                "positionClosing={17} permissions={18} rmsBlockedUntil={19} volumeMode={20} volumeIndex={21} purchasingPower={22}",
                _auditActionName ?? "None",
                _auditActionId,
                reason ?? "None",
                Id,
                symbol?.Name,
                symbol?.Exchange,
                symbol?.Type,
                connection?.ID,
                userConnection?.Status,
                userConnection?.AccountCanTrade,
                TradingIndicator,
                IsPreviewMode,
                IsConnectionPreviewMode,
                CurrentPrice,
                BestBid,
                BestAsk,
                position?.Quantity,
                position?.IsClosing,
                account?.Permissions,
                account?.RMSBlockedUntil?.ToString("O"),
                UserSettings?.VolumesConfig.VolumeModeType,
                UserSettings?.VolumesConfig.ActiveVolumeIndex,
                _totalPurchasingPower);

            if (actionValues is not null)
                details = $"{details} {FormattableString.Invariant(actionValues)}";

            if (order is not null) {
                details = string.Concat(details, string.Format(CultureInfo.InvariantCulture,
                    " clientId={0} type={1} side={2} price={3} stopPrice={4} quantity={5} orderConnectionId={6} " +
                    "close={7} altClose={8}",
                    order.ClientID,
                    order.Type,
                    order.Side,
                    order.Price,
                    order.StopPrice,
                    order.Quantity,
                    order.ExchangeConnectionID,
                    order.IsPositionClose,
                    order.IsAltCloseMode));
            }

            if (exception is null)
                ProgramCore.LogManager.Logging(notification, details);
            else {
                // With an exception the details travel as a Serilog context property, because the
                // exception overload takes no message text.
                using (LogContext.PushProperty("details", details)) {
                    ProgramCore.LogManager.Logging(notification, exception);
                }
            }
        } catch (Exception) {
            // Лог-ошибка не должна ломать торговый сценарий.
        }
    }

    #endregion

    #region Предупреждения

    private void NotificationManager_ListingStatusChanged(object sender, ListingEventArgs e) {
        if (e.Symbol.Equals(Symbol)) {
            IsPreTradingMode = Symbol?.Status == TradeStatus.PreTrading;
        }
    }

    private void NotificationManager_SymbolLoaded(object a, SymbolLoadedEventArgs b) {
        if (_lastSymbolLayout is null || b is null) {
            return;
        }

        // Unified symbol loads refresh prices for any exchange; other loads must match this DOM's
        // exchange and symbol type.
        if (b.SymbolType != SymbolType.Unified) {
            if (b.ExchangeType != _lastSymbolLayout.Exchange || b.SymbolType != _lastSymbolLayout.Type) {
                return;
            }
        }

        var exchange = TradingCore.ExchangeStorage[_lastSymbolLayout.Exchange];
        // Symbols load on the market data's thread; the symbol is set on the UI thread, where the
        // DOM's view reads it.
        Dispatcher.UIThread.Post(() => OnExchangeCollectionChanged(exchange));
    }

    #endregion

    #region Связка инструментов

    private void LinkControlButton_WhenAnyValue(object sender, VisualTreeAttachmentEventArgs e) {
        if (sender is not Control control) return;

        control.PointerEntered -= LinkControlButton_PointerEntered;
        control.PointerExited -= LinkControlButton_PointerExited;
        control.DetachedFromVisualTree -= LinkControlButton_WhenAnyValue;
    }

    private void LinkControlButton_PointerEntered(object sender, PointerEventArgs e) {
        if ((sender as Control)?.Tag is not ILinkSender linkSender)
            return;

        var hostTab = DockFactory.FindOwner<TabDocumentViewModel>(this);
        var elemTab = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

        // A link source in another tab also highlights that tab so the user can find it; in the
        // same tab only the element is highlighted.
        if (ReferenceEquals(hostTab, elemTab)) {
            linkSender.Highlight(true);
        } else {
            elemTab?.AlertTab?.HighlightTab(true);
            linkSender.Highlight(true);
        }
    }

    private void LinkControlButton_PointerExited(object sender, PointerEventArgs e) {
        if ((sender as Control)?.Tag is not ILinkSender linkSender)
            return;

        var hostTab = DockFactory.FindOwner<TabDocumentViewModel>(this);
        var elemTab = DockFactory.FindOwner<TabDocumentViewModel>(linkSender as Dock.Model.Core.IDockable);

        if (ReferenceEquals(hostTab, elemTab)) {
            linkSender.Highlight(false);
        } else {
            elemTab?.AlertTab?.HighlightTab(false);
            linkSender.Highlight(false);
        }
    }

    #endregion

    #region Размеры цен

    private void Exchange_SymbolSizesChanged(object a, SymbolSizesChangedEventArgs b) {
        var currentSymbol = Symbol;
        if (currentSymbol != null && b.Symbol.Equals(currentSymbol)) {
            SetSizes((int)(QuoteElementHeight * 1.5), 100);
            // Symbol size changes alter row widths, so the next render redraws everything.
            NeedFullRefresh = true;
        }
    }

    #endregion

    #region Левериджи

    private void UpdateLeveragesButtonState() {
        var symbol = Symbol;
        // Non-futures hide leverage but still refresh purchasing power, since spot uses an implied
        // leverage of 1.
        if (symbol == null || symbol.Type != SymbolType.Future) {
            IsLeverageVisible = false;
            UpdateTotalPurchasingPower();
            return;
        }

        var connection = ActiveConnection;
        var userConnection = connection?.GetUserConnection(symbol.Type);
        if (connection is null || symbol.Type != SymbolType.Future || connection.Type != symbol.Exchange || userConnection?.Status != ConnectionStatus.Connected) {
            // While disconnected the button stays visible only when risk tiers failed to load, so
            // the user can see the failure.
            IsLeverageVisible = userConnection?.RiskTiersLoadStatus == RiskTiersLoadStatus.Failed;
            CurrentLeverageStr = " — ";
            CurrentMaxPSStr = string.Empty;
        } else {
            var exchange = TradingCore.ExchangeStorage[symbol.Exchange];
            IsLeverageVisible = exchange.IsSupportLeverages;
            if (userConnection.RiskTiersLoadStatus == RiskTiersLoadStatus.Failed) {
                CurrentLeverageStr = " — ";
                CurrentMaxPSStr = string.Empty;
                // Returns before the purchasing-power update, leaving the previous value in place.
                return;
            } else if (IsLeverageVisible) {
                // For some connections leverage can be changed only when the API key belongs to
                // the signed-in user.
                IsLeverageEnabled = !connection.IsBraroro || connection.Settings.IsKeyBelongsToAuthUser == KeyBelongsToAuthUserEnum.IsBelongs;
                if (IsLeverageEnabled) {
                    var leverage = connection.Account.GetCurrentLeverage(symbol, _leverageRequestCancellation);
                    if (leverage.HasValue) {
                        var maxPositionValue = userConnection.GetMaxPositionByLeverage(symbol, leverage.Value);
                        SetLeveragePair(leverage.Value, maxPositionValue);
                        OwnerWindow?.DealsArea?.UpdateVolumeButtons();
                    } else {
                        // Without a known leverage the button is hidden; the purchasing-power
                        // update below then sees the leverage cached from before.
                        IsLeverageVisible = false;
                    }
                } else {
                    CurrentLeverageStr = " — ";
                    CurrentMaxPSStr = string.Empty;
                }
            }
        }

        UpdateTotalPurchasingPower(); // обновляем общую покупательную способность
    }

    private void SetLeveragePair(decimal leverageValue, decimal? maxPositionSize) {
        IsLeverageVisible = true;
        _currentLeverage = leverageValue;

        // The leverage is shown with no decimals and a leading x, for example 20 shows as "x20".
        CurrentLeverageStr = string.Create(CultureInfo.InvariantCulture, $"x{leverageValue:0}");
        CurrentMaxPSStr = maxPositionSize.HasValue ? (ProgramCore.ConfigManager.DOM.OrdersInDollars ? "$" : string.Empty) + TextUtility.ValueToText(maxPositionSize.Value, "0", true) : string.Empty;
    }

    /// <summary>
    /// Обновить общую покупательную способность на основе актуального плеча и цены рынка
    /// </summary>
    private void UpdateTotalPurchasingPower() {
        const int leverageForSpot = 1;
        var symbol = Symbol;
        var leverage = _currentLeverage;

        if (symbol == null) {
            _totalPurchasingPower = null;
            return;
        }

        // Для спота, если плечо неизвестно (ещё не инициализировано), то плечо = 1.0
        if (!leverage.HasValue && symbol.Type == SymbolType.Spot) {
            leverage = leverageForSpot;
        }

        // A missing or zero leverage clears the value, which also avoids a divide by zero below.
        if (!leverage.HasValue || leverage == decimal.Zero) {
            _totalPurchasingPower = null;
            return;
        }

        var maxBasePosition = GetMaxPurchasingPowerBase(leverage);
        if (!maxBasePosition.HasValue) {
            _totalPurchasingPower = null;
            return;
        }

        if (symbol.Type == SymbolType.Spot) {
            // Для спота, покупательная способность - это баланс монеты котировки
            _totalPurchasingPower = maxBasePosition;
            return;
        }

        // Для остальных инструментов покупательная способность = maxBasePosition / leverage
        _totalPurchasingPower = maxBasePosition.Value / leverage.Value;
        return;
    }

    /// <summary>
    /// Максимальная покупательная способность в базовой валюте
    /// </summary>
    private decimal? GetMaxPurchasingPowerBase(decimal? leverage) {
        var symbol = Symbol;
        var connection = ActiveConnection;
        if (symbol == null || connection == null) {
            return null;
        }

        var cc = connection.GetUserConnection(symbol.Type);
        return cc?.GetMaxPurchasingPower(symbol, leverage);
    }

    #endregion

    #region Рисование и обновление DOM

    /// <summary>
    /// Определяет наиболее близкое попадание числа в шкалу чисел в диапазоне от 1 до 100000 включительно
    /// </summary>
    private int GetValueToScale(decimal value) {
        // Zero or negative targets keep the current scale setting and never reach the search.
        if (value <= 0)
            return UserSettings.ScalePrice;

        // Базовая аппроксимация
        var approx = GetApproximateValue(value);
        var approxScalePrice = GetIdealScalePrice(approx);

        // Если нельзя вычислить цену для шкалы - возвращаем базовую аппроксимацию
        if (approxScalePrice == null)
            return approx;

        // Фаза роста: экспоненциально увеличиваем шаг вплоть до максимума (100000),
        // пока шкала не достигнет или не перевалит за целевое значение.
        const int MaxScale = 100000;
        var lower = 1;
        // Math.Max keeps the start at 1 or above, so doubling never sticks at zero or a negative
        // value.
        var upper = Math.Max(1, approx);
        var upperScalePrice = approxScalePrice.Value;

        // Doubling stops once the scale reaches MaxScale or its price reaches the target; lower
        // then holds the last scale still below the target. For example, approx 300 gives the
        // bracket steps 300, 600, 1200, 2400, and the last step is clamped to 100000.
        while (upper < MaxScale && upperScalePrice < value) {
            lower = upper;
            upper = Math.Min(MaxScale, upper * 2);

            // Залипание на границе - выходим из цикла.
            if (upper == lower)
                break;

            var nextScalePrice = GetIdealScalePrice(upper);
            // Если приближение не смогло (нет данных) - выходим
            if (nextScalePrice == null)
                return approx;

            upperScalePrice = nextScalePrice.Value;
        }

        // Бинарный поиск (по границам), когда цена шкалы монотонна по шкале
        // (на уровнях шкалы выше порогов монотонность цены выполняется).
        if (lower > upper)
            (upper, lower) = (lower, upper);

        // Сужаем до окна с шагом 1 и выбираем ближайшее к целевому значение.
        while (upper - lower > 1) {
            var mid = lower + (upper - lower) / 2;
            var midScalePrice = GetIdealScalePrice(mid);
            if (midScalePrice == null)
                return approx;

            UpdateBoundaryRange(ref lower, ref upper, mid, midScalePrice.Value, value);
        }

        // If every scan point has no price, approx is returned unchanged.
        var bestScale = approx;
        var bestDiff = decimal.MaxValue;

        // Финальный поиск по расширенному окну для нарушений монотонности, если потребуется использовать текущий
        var fromFinal = Math.Max(1, Math.Min(lower, upper) - 2);
        var toFinal = Math.Min(MaxScale, Math.Max(lower, upper) + 2);

        for (var i = fromFinal; i <= toFinal; i++) {
            var scalePrice = GetIdealScalePrice(i);

            if (scalePrice == null)
                continue;

            var diff = Math.Abs(scalePrice.Value - value);

            // Ближе по модулю; при равенстве - ближе к текущей шкале
            if (diff < bestDiff || (diff == bestDiff && Math.Abs(i - approx) < Math.Abs(bestScale - approx))) {
                bestDiff = diff;
                bestScale = i;
            }
        }

        return bestScale;
        void UpdateBoundaryRange(ref int rangeLower, ref int rangeUpper, int mid, decimal midValue, decimal targetValue) {
            if (midValue < targetValue) {
                rangeLower = mid;   // абсолютная цена ещё ниже цели - смотрим выше
                return;
            }

            rangeUpper = mid;       // уже достигли или превзошли цель
        }
    }

    #endregion

    /// <summary>
    /// RAII-стиль класса проверок для аудита лога Dom'a
    /// Так же класс отвечает за очистку временных значений для лога
    /// </summary>
    private sealed class DomActionAuditScope(DomViewModel viewModel, bool isPrimary) : IDisposable {
        public void Dispose() {
            if (!isPrimary)
                return;

            // Nested scopes leave the action name alone so the outer action keeps its context
            // until it finishes.
            viewModel._auditActionName = null;
        }
    }

    /// <summary>
    /// Публикация уведомления о причине, по которой торговое действие заблокировано
    /// </summary>
    private void PublishActionBlockedNotification() {
        var connection = ActiveConnection;
        var symbol = Symbol;
        if (symbol is null) {
            LogDomActionRefusal("NoSymbol");
            return;
        }

        var userConnections = connection?.GetUserConnection(symbol.Type);
        // Disabled counts as active here, so only a non-connected status that is also not Disabled
        // reports an inactive connection.
        if (userConnections?.Status is not ConnectionStatus.Connected and not ConnectionStatus.Disabled) {
            // если соединение не активно, то выводим соответствующую ошибку
            LogDomActionRefusal(connection == null ? "NoActiveConnection" : "TradingConnectionInactive");

            var settings = new NotificationSettings(NotificationType.Toast)
                                .WithExchange(symbol.Exchange);

            settings = settings.WithKBAnchor("ExchangeInactiveConnectionLink");

            ProgramCore.Notifier.Publish(AppNotification.TradeConnectionInactive, settings);
            return;
        }

        // проверяем, не включен ли режим хеджирования на аккаунте биржи
        if (connection.Account.IsHedgeModeEnabled(symbol)) {
            LogDomActionRefusal("HedgeModeEnabled");

            var settings = new NotificationSettings(NotificationType.Both)
                                .WithExchange(symbol.Exchange);

            settings = settings.WithKBAnchor("ExceptionHedgeMode");
            ProgramCore.Notifier.Publish(AppNotification.InvalidAccountStatus, settings, connection.Settings.Title);
            return;
        }

        // проверяем, не заблокирован ли торговый счёт по RMS
        if (connection.Account.RMSBlockedUntil.HasValue) {
            LogDomActionRefusal("TradingDisabledByRMS");

            var settings = new NotificationSettings(NotificationType.Both)
                                .WithExchange(symbol.Exchange);

            if (string.IsNullOrEmpty(connection.Account.RMSBlockedStr)) {
                ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, settings);
            } else
                ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, settings, connection.Account.RMSBlockedStr);

            return;
        }

        // проверяем, не выключена ли торговля на данном аккаунте
        if (connection.Account.Permissions.HasFlag(TradingPermissionType.DisabledByRMS)) {// если торговля аккаунта запрещена по причине блокиров. по RMS
            LogDomActionRefusal("TradingDisabledByRMS");

            var settings = new NotificationSettings(NotificationType.Both)
                                .WithExchange(symbol.Exchange);

            ProgramCore.Notifier.Publish(AppNotification.RMSBlocked, settings);
            return;
        }

        // проверяем, включена ли торговля на данном аккаунте
        if (connection.Account.CanTrade(symbol.Type)) {
            LogDomActionRefusal("PreviewModeButNoBlockingReasonFound");
            return;
        }

        LogDomActionRefusal("TradingDisabled");

        switch (symbol.Type) {
            case SymbolType.Spot: {
                // если включен запрет торговли монетам, то выводим sticky и toast уведомление
                var settings = new NotificationSettings(NotificationType.Both)
                                .WithExchange(symbol.Exchange);

                settings = settings.WithKBAnchor("KBSpotIsDisabled");
                ProgramCore.Notifier.Publish(AppNotification.TradePermissionSpotDenied, settings);
                break;
            }
            case SymbolType.Future: {
                // если включен запрет  торговли фьючам, то выводим sticky и toast уведомление
                var settings = new NotificationSettings(NotificationType.Both)
                                .WithExchange(symbol.Exchange);

                settings = settings.WithKBAnchor("KBFuturesIsDisabled");
                ProgramCore.Notifier.Publish(AppNotification.TradePermissionFuturesDenied, settings);
                break;
            }
            default:
                ProgramCore.Notifier.PublishToast(AppNotification.TradePermissionDenied);
                break;
        }
    }

}
