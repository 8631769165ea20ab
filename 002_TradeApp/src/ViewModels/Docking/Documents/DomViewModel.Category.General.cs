/*
 * Groups general members of the DOM view model. It estimates text width from cached per-digit
 * widths, renders grid lines into a render command list, and opens popup menus anchored to buttons
 * of the owner window's deals area. It also converts volume presets between lots, USDT, percent of
 * purchasing power and leverage, using BestAsk as the reference price and treating long.MaxValue
 * as "no price". The popup methods share one flow: with no owner window they re-enable hotkeys if
 * a popup had disabled them; otherwise they compare the wanted state with the menu manager's
 * visibility for a fixed menu id, then open or close that menu. Other members handle tab
 * activation, clipboard ticker paste, instrument switching, leverage and breakeven requests, and
 * applying global volume settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using SkiaSharp;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.Controls.Render.Commands;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Logger;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.AutoPopulate;
using TradeApp.TradingSystem.Exchanges;
using TradeApp.TradingSystem.Trading;
using TradeApp.Windows.DOM;
using TradeApp.Windows.DOM.Commands;
using TradeApp.Windows.DOM.Elements;
using TradeApp.Windows.DOM.Elements.Deals.Buttons.Crypto;
using TradeApp.Windows.DOM.Elements.General;
using TradeApp.Windows.DOM.Indicators;
using Braroro.Enums;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed partial class DomViewModel
{
    /// <summary>
    /// Estimates pixel width without real text measurement by counting every character as one
    /// fixed-width digit, except for one '.' separator. It assumes price and volume strings hold
    /// only digits plus at most one separator.
    /// </summary>
    internal int SimpleMeasureText(string text, bool isPriceMeasure, bool isBold = false)
    {
        // Null or empty text measures zero.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        // Bold only matters for price text; volume text always uses the volume digit width,
        // whatever isBold is.
        var charMeasure = isPriceMeasure switch
        {
            true when isBold => _boldPriceDigitWidth,
            true when !isBold => _priceDigitWidth,
            _ => _volumeDigitWidth
        };

        // When a '.' is present, exactly one character is charged at the separator width instead
        // of the digit width. Example: "123.45" with digit width 7 and separator width 3 gives 7 *
        // 5 + 3 = 38; without a dot, "12345" gives 7 * 5 = 35.
        if (text.IndexOf('.', StringComparison.Ordinal) != -1)
        {
            return charMeasure * (text.Length - 1) + (isPriceMeasure ? _priceSeparatorWidth : _volumeSeparatorWidth);
        }

        return charMeasure * text.Length;
    }

    internal void RenderingOptionsProcessed(DomRenderOptions options)
    {
        LastRenderOptions = options;
    }

    /// <summary>
    /// The two header flags are always set to opposite values, so exactly one header is shown.
    /// </summary>
    internal void UpdateHeadersVisibility(bool isHorisontal)
    {
        ShowHorisontalHeader = isHorisontal;
        ShowVerticalHeader = !isHorisontal;
    }

    /// <summary>
    /// Appends grid commands to res. Each major price gets its own rectangle command, while all
    /// minor prices are batched into one multi-line command built from point pairs. Nothing is
    /// drawn when the grid is off in the DOM config or the owner window has no cluster deals area.
    /// </summary>
    internal void DrawGrid(ref List<IRenderCommand> res, DomRenderOptions domOptions, SKRect bounds)
    {
        if (!ProgramCore.ConfigManager.DOM.ShowGrid)
        {
            return;
        }

        var clusterDealsArea = OwnerWindow?.ClusterDealsArea;
        if (clusterDealsArea == null)
        {
            return;
        }

        // Получаем сегменты линий в клиентских координатах.
        using (_gridPricesLock.EnterScope())
        {
            // The major and minor price lists are read under _gridPricesLock, which stays held
            // until the minor line command has been added. For both kinds of line, prices where
            // the cluster deals area reports HasLevel are skipped.
            foreach (var price in MajorGridPrices)
            {
                if (!clusterDealsArea.HasLevel(price))
                {
                    DrawGridLine(ref res, domOptions, bounds, price, true);
                }
            }

            // The paint is fetched lazily on the first minor line actually drawn, so it stays null
            // if every minor price is skipped. That case never reaches DrawLinesCommand, because
            // the command is only added when points exist.
            SKPaint? paint = null;

            // _points is a field list reused across calls and cleared here, so points from the
            // previous frame are not drawn again.
            var linesPoints = _points;
            linesPoints.Clear();

            foreach (var price in MinorGridPrices)
            {
                if (!clusterDealsArea.HasLevel(price))
                {
                    // Each minor line adds two points at the same y, one at the left edge and one
                    // at the right edge, so the list always holds one pair of points per line.
                    var y = PriceToY(domOptions.MiddlePrice, domOptions.ScalePrice, price, domOptions.MiddleY);
                    paint ??= RenderInfo.GetFillPaint(this, RenderSettings.GridLinesColor, 0, false);
                    linesPoints.Add(new SKPoint(bounds.Left, y));
                    linesPoints.Add(new SKPoint(bounds.Right, y));
                }
            }

            if (linesPoints.Count > 0)
            {
                // _pathPointsBuffer is passed by ref, so the callee can replace the buffer that
                // the field holds for later frames.
                DrawLinesCommand.Add(res, linesPoints, ref _pathPointsBuffer, paint, false);
            }
        }
    }

    /// <summary>
    /// Converts the price to a y coordinate with PriceToY, using the middle price, scale and middle
    /// y of the given render options, then spans the full width of fullBounds.
    /// </summary>
    internal void DrawGridLine(
        ref List<IRenderCommand> res,
        DomRenderOptions domOptions,
        SKRect fullBounds,
        long price,
        bool isMajor)
    {
        int y = PriceToY(domOptions.MiddlePrice, domOptions.ScalePrice, price, domOptions.MiddleY);

        if (isMajor)
        {
            // A major line is a filled rectangle from y to y + 2, which gives it a fixed two-pixel
            // height. The minor branch draws a single line with the same grid color.
            DrawRectCommand.Add(res, new SKRect(fullBounds.Left, y, fullBounds.Right, y + 2),
                RenderInfo.GetFillPaint(this, RenderSettings.GridLinesColor, 0, false));
        }
        else
        {
            SKPaint paint = RenderInfo.GetFillPaint(this, RenderSettings.GridLinesColor, 0, false);
            DrawLineCommand.Add(res, new SKPoint(fullBounds.Left, y), new SKPoint(fullBounds.Right, y), paint);
        }
    }

    /// <summary>
    /// Clears every alert indicator tied to this DOM: the tab alert and its pending auto-clear, the
    /// animated price levels and drawings of the symbol, the owner's alerted state, and the alerted
    /// state of the enclosing tab document.
    /// </summary>
    internal void Activate()
    {
        CancelTabAlertAutoClear();
        IsTabAlerted = false;

        var priceLevels = Symbol?.PriceLevels;
        // The storage is told about the reset only when the price levels were actually animating,
        // so activating an already cleared DOM raises no event.
        if (priceLevels is { IsAnimated: true })
        {
            priceLevels.IsAnimated = false;
            TradingCore.ExchangeStorage.RaiseSymbolAlertsReset(Symbol);
        }

        var chartDrawings = Symbol?.Drawings;
        if (chartDrawings != null)
        {
            // Drawings have their animation switched off unconditionally, with no notification.
            chartDrawings.IsAnimated = false;
        }

        _owner?.ResetAlertedState();

        DockFactory.FindOwner<TabDocumentViewModel>(this)?.ResetAlertedState();
    }

    internal void OpenDOMSettings()
    {
        // Opens the settings through the registered hotkey command, passing this view model in the
        // args. The indexer lookup by command type requires OpenDOMSettingsCommand to be
        // registered.
        HotkeyCommandArgs args = new HotkeyCommandArgs(this, true);
        ProgramCore.HotKeysManager[typeof(OpenDOMSettingsCommand)].Command.Execute(args);
    }

    /// <summary>
    /// Returns true only when a show was requested and the menu was actually created; hiding always
    /// returns false. Unlike the scale, leverage and alert variants, this one does not compare with
    /// the menu's current visibility before showing.
    /// </summary>
    internal bool ChangeTimeFramePopupVisibility(bool isVisible)
    {
        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            // Without an owner window the menu cannot be anchored. If a popup had disabled
            // hotkeys, the flag is cleared and hotkeys are re-enabled under a reason string
            // specific to this popup.
            if (_hotkeysDisabledByPopup)
            {
                _hotkeysDisabledByPopup = false;
                ProgramCore.HotKeysManager.SetState(true, "DOM.TimeFrame.Deactivation");
            }

            return false;
        }

        if (isVisible)
        {
            // The anchor lies 5 pixels right of the time frame button, at its vertical middle, in
            // DOM window coordinates. Example: button shift (100, 40) and size 20x30 give point
            // (125, 55).
            var left = dom.DealsArea.TimeFrameButton.Shift.X + dom.DealsArea.TimeFrameButton.Bounds.Width + 5;
            var top = dom.DealsArea.TimeFrameButton.Shift.Y + dom.DealsArea.TimeFrameButton.Bounds.Height / 2;
            Point point = new(left, top);

            ContextMenuWindow? menu = ProgramCore.ContextMenuManager.ShowContextMenu(
                CreateTimeframesMenuWindow, dom, point, timeFrameId);

            if (menu == null)
            {
                return false;
            }
        }
        else
        {
            ProgramCore.ContextMenuManager.CloseContextMenu(timeFrameId);
            return false;
        }

        return true;
    }

    internal bool ChangeScalePopupVisibility(bool isVisible)
    {
        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            if (_hotkeysDisabledByPopup)
            {
                _hotkeysDisabledByPopup = false;
                ProgramCore.HotKeysManager.SetState(true, "DOM.Scale.Deactivation");
            }

            return false;
        }

        // When the menu is already in the requested state nothing happens and false is returned,
        // so repeated calls with the same value do nothing.
        if (ProgramCore.ContextMenuManager.ContextMenuVisible(ScaleMenuId) == isVisible)
        {
            return false;
        }

        if (isVisible)
        {
            var left = dom.DealsArea.ScaleButton.Shift.X + dom.DealsArea.ScaleButton.Bounds.Width + 5;
            var top = dom.DealsArea.ScaleButton.Shift.Y + dom.DealsArea.ScaleButton.Bounds.Height / 2;
            // In a group DOM the anchor is moved 30 pixels higher than the button's vertical
            // middle.
            if (IsGroup)
            {
                top -= 30;
            }

            Point point = new(left, top);

            ContextMenuWindow? menu =
                ProgramCore.ContextMenuManager.ShowContextMenu(CreateScalesMenuWindow, dom, point, ScaleMenuId);

            if (menu == null)
            {
                return false;
            }
        }
        else
        {
            ProgramCore.ContextMenuManager.CloseContextMenu(ScaleMenuId);
            return false;
        }

        return true;
    }

    internal bool ChangeVolumeEditPopupVisibility(bool isVisible)
    {
        DOMWindow? dom = OwnerWindow;
        if (dom == null)
        {
            if (_hotkeysDisabledByPopup)
            {
                _hotkeysDisabledByPopup = false;
                ProgramCore.HotKeysManager.SetState(true, "DOM.VolumeEdit.Deactivation");
            }

            return false;
        }
        // Whatever context menu is open is closed first, by passing a null id, before the volume
        // menu's own visibility is checked.
        ProgramCore.ContextMenuManager.CloseContextMenu(null);

        var volumeEditMenuId = volumeEntryId;

        if (ProgramCore.ContextMenuManager.ContextMenuVisible(volumeEditMenuId) == isVisible)
        {
            return false;
        }

        if (isVisible)
        {
            // Отображаем контекстное меню для объема

            // Получаем информацию о кнопке объема и стакана
            VolumeButton volumeButton = dom.DealsArea.VolumeButtons[0];

            // The anchor is 2 pixels right of the first volume button and 120 pixels above its
            // top, not at the button's middle like the other popups. VolumeButtons must hold at
            // least one button.
            var left = volumeButton.Shift.X + volumeButton.Bounds.Width + 2; // Разрыв между стаканом и кнопкой
            var top = volumeButton.Shift.Y - 120; // Немного выше кнопки
            Point point = new(left, top);

            // Recalculate volume items with correct purchasing power for percent mode
            EnsureVolumeItemsRecalculated();

            // Отображаем контекстное меню
            ContextMenuWindow? menu = ProgramCore.ContextMenuManager.ShowContextMenu(
                CreateVolumeMenuWindow, dom, point, volumeEditMenuId);

            if (menu == null)
            {
                return false;
            }
        }
        else
        {
            // Закрываем контекстное меню
            ProgramCore.ContextMenuManager.CloseContextMenu(volumeEditMenuId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Follows the same flow as the scale popup, anchored 5 pixels right of the leverage button at
    /// its vertical middle.
    /// </summary>
    internal bool ChangeLeveragesPopupVisibility(bool isVisible)
    {
        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            if (_hotkeysDisabledByPopup)
            {
                _hotkeysDisabledByPopup = false;
                ProgramCore.HotKeysManager.SetState(true, "DOM.Leverages.Deactivation");
            }

            return false;
        }

        if (ProgramCore.ContextMenuManager.ContextMenuVisible(LeveragesMenuId) == isVisible)
        {
            return false;
        }

        if (isVisible)
        {
            var left = dom.DealsArea.LeverageButton.Shift.X + dom.DealsArea.LeverageButton.Bounds.Width + 5;
            var top = dom.DealsArea.LeverageButton.Shift.Y + dom.DealsArea.LeverageButton.Bounds.Height / 2;
            Point point = new(left, top);

            ContextMenuWindow? menu = ProgramCore.ContextMenuManager
                .ShowContextMenu(CreateLeveragesMenuWindow, dom, point, LeveragesMenuId);

            if (menu == null)
            {
                return false;
            }
        }
        else
        {
            ProgramCore.ContextMenuManager.CloseContextMenu(LeveragesMenuId);
            return false;
        }

        return true;
    }

    internal bool ChangeTeamAlertPopupVisibility(bool isVisible, bool usePriceVolume = false)
    {
        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            if (_hotkeysDisabledByPopup)
            {
                _hotkeysDisabledByPopup = false;
                ProgramCore.HotKeysManager.SetState(true, "DOM.TeamAlerts.Deactivation");
            }

            return false;
        }

        if (ProgramCore.ContextMenuManager.ContextMenuVisible(TeamAlertsMenuId) == isVisible)
        {
            return false;
        }

        if (isVisible)
        {
            // Получаем информацию о кнопке TeamAlert и возможности PlaceOrder
            TeamAlertButton teamAlertButton = dom.DealsArea.TeamAlertButton;

            // When usePriceVolume is set, PrepareTeamAlertPriceVolume must succeed before anything
            // opens; on failure no menu is shown and false is returned.
            if (usePriceVolume && !PrepareTeamAlertPriceVolume())
            {
                return false;
            }

            // The menu is first opened at the button's top-left and then repositioned, because the
            // final position depends on the menu's own height, which is read from its Bounds.
            var menu = ProgramCore.ContextMenuManager
                .ShowContextMenu(
                    CreateAlertsMenuWindow, dom, teamAlertButton.Bounds.TopLeft, TeamAlertsMenuId);

            if (menu == null)
            {
                return false;
            }

            UpdateTeamAlertsMenuPosition(menu);
        }
        else
        {
            ProgramCore.ContextMenuManager.CloseContextMenu(TeamAlertsMenuId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Places the menu above the team alert button with a 4-pixel gap: y = button y - menu height -
    /// 4. Example: button y 300 and menu height 180 give y 116.
    /// </summary>
    internal void UpdateTeamAlertsMenuPosition(ContextMenuWindow menu)
    {
        if (menu == null)
        {
            return;
        }

        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            return;
        }

        var teamAlertButton = dom.DealsArea.TeamAlertButton;
        var windowVm = ProgramCore.DockingManager.ActiveWindow;
        var mainWindow = windowVm?.MainWindow;

        // Without an active main window the position is set directly in screen coordinates, with
        // no adjustment to a screen's working area.
        if (mainWindow == null)
        {
            var point = new Point(
                teamAlertButton.Shift.X,
                teamAlertButton.Shift.Y - menu.Bounds.Height - 4);

            menu.Position = dom.PointToScreen(point);
            return;
        }

        var anchor = dom.PointToScreen(
            new Point(teamAlertButton.Bounds.Position.X, teamAlertButton.Bounds.Position.Y));

        // The screen is chosen from the button's screen position, and its scaling and working area
        // are passed to AdjustWindowPosition. If no screen is found, scale falls back to 1.0 and
        // the working area to a default rectangle.
        var screen = UserControlUtility.GetScreen(mainWindow, anchor);
        double scale = screen?.Scaling ?? 1.0;
        var bounds = screen?.WorkingArea ?? default;

        var desired = dom.PointToScreen(
            new Point(teamAlertButton.Shift.X, teamAlertButton.Shift.Y - menu.Bounds.Height - 4));

        UserControlUtility.AdjustWindowPosition(desired, scale, bounds, mainWindow, menu);
    }

    internal void ShowContextMenu(ContextMenuWindow contextMenu, Point point)
    {
        DOMWindow? dom = OwnerWindow;

        if (dom == null)
        {
            return;
        }

        // A caller-built menu is shown with a null id, so it does not share any of the fixed menu
        // ids used by the popup methods.
        ProgramCore.ContextMenuManager.ShowContextMenu(contextMenu, dom, point, null);
    }

    internal void OpenSymbolsSelector(Point point)
    {
        if (_owner == null)
        {
            return;
        }

        // Unlike the other menus, this one is anchored to the owner control (_owner) rather than
        // to the DOM window.
        ProgramCore.ContextMenuManager.ShowContextMenu(
            CreateSymbolsMenuWindow, _owner, point, SymbolsSelectorId);
    }

    internal async void PasteTickerFromClipboard()
    {
        // Does nothing while keyboard focus is inside the owner control, or when the owner window
        // has no top level with a clipboard.
        if (_owner is { IsKeyboardFocusWithin: true })
        {
            return;
        }

        if (TopLevel.GetTopLevel(OwnerWindow)?.Clipboard is not { } clipboard)
        {
            return;
        }

        var clipboardText = await clipboard.TryGetTextAsync();

        var selectedSymbol = _owner?.CmbSymbolSelector.SelectedSymbol;
        // The clipboard text is trimmed and compared with symbol titles on the exchange of the
        // currently selected symbol, ignoring case. For example, " abc " matches the title "ABC".
        var ticker = clipboardText?.Trim();

        if (selectedSymbol != null && !string.IsNullOrEmpty(ticker))
        {
            Symbol? symbol = TradingCore.ExchangeStorage[selectedSymbol.Exchange]
                .SymbolStorage.GetSymbols().FirstOrDefault(s => string.Equals(s.Title, ticker, StringComparison.OrdinalIgnoreCase));

            if (symbol != null)
            {
                // With no active connection, the exchange's default user connection is used and
                // kept in ActiveConnection before the symbol is switched.
                ActiveConnection ??= TradingCore.ExchangeStorage[selectedSymbol.Exchange].DefaultExchangeUserConnection;
                UpdateSymbol(new SelectedSymbolArgs(ActiveConnection, symbol), false);
                UpdateVolumes();
                return;
            }
        }

        // Every failure, whether an empty clipboard, no selected symbol or an unknown ticker, ends
        // in one error toast. An empty ticker shows the NoValue text in place of the ticker.
        var bodyMessage = string.IsNullOrEmpty(ticker)
            ? ProgramCore.Localizer["NoValue"]
            : string.Format(ProgramCore.Localizer["FormatSymbol"], ticker);

        ProgramCore.Notifier.Publish(AppNotificationGroupType.Trading, Avalonia.Controls.Notifications.NotificationType.Error,
            ProgramCore.Localizer["MsgDomInstrumentError"] + ": " + bodyMessage + ProgramCore.Localizer["ErrorInstrumentDom"],
            new NotificationSettings(NotificationType.Toast));
    }

    internal void SwitchInstrumentType()
    {
        // Switches to the related symbol only when the exchange is connected for that symbol's
        // type; otherwise it returns without any notice.
        Symbol? symbol = Symbol?.RelatedSymbol;

        if (symbol == null)
        {
            return;
        }

        // && binds tighter than ||, so this reads as (futures not connected and the target is a
        // future) or (spot not connected and the target is spot).
        if (!TradingCore.ExchangeStorage[symbol.Exchange].IsConnectFutures && symbol.Type == SymbolType.Future ||
            !TradingCore.ExchangeStorage[symbol.Exchange].IsConnectSpot && symbol.Type == SymbolType.Spot)
        {
            return;
        }

        UpdateSymbol(new SelectedSymbolArgs(ActiveConnection, symbol), false);
    }

    internal void SetLeverage(object newLeverage)
    {
        Symbol? symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        if (ActiveConnection == null)
        {
            return;
        }

        // newLeverage is forwarded untyped inside the message. Nothing is sent without a symbol or
        // an active connection.
        ProgramCore.BusService.SendMessage(this, TradingCore.TradingSystem,
            new SetLeverageMessage(ActiveConnection.ID, symbol, newLeverage), null);
    }

    internal void ToggleAutoPopulateVolumes()
    {
        if (Symbol == null)
        {
            return;
        }

        // After the local auto-populate setting is toggled, PropagateSettingsToChildren pushes the
        // change to child settings.
        AutoPopulateSettingsHelper.ToggleLocalAutoPopulateVolumes(this);
        PropagateSettingsToChildren();
    }

    internal decimal ConvertScaleInPriceToPercent(int ticksPerRow)
    {
        // A non-positive tick count maps to a fixed 0.1 instead of being looked up.
        if (ticksPerRow <= 0)
        {
            return 0.1m;
        }

        return FindClosestScalePercent(ticksPerRow);
    }

    /// <summary>
    /// Reapplies a saved percent scale once it can be converted to a price scale. If conversion is
    /// not possible yet, _scalePercentRestorePending is set so a later call can retry; every other
    /// outcome clears the flag.
    /// </summary>
    internal void RestoreScalePercent()
    {
        if (UserSettings.ScalesViewMode != DOMScalesViewMode.Percent)
        {
            _scalePercentRestorePending = false;
            return;
        }

        var savedPercent = UserSettings.ScalePercent;

        if (savedPercent <= 0)
        {
            _scalePercentRestorePending = false;
            return;
        }

        if (TryConvertScaleInPercentToPrice(savedPercent))
        {
            _scalePercentRestorePending = false;
            // ScalePercent is zeroed before ChangeScalePrice, so the saved value is consumed once
            // and a later call finds nothing to restore.
            UserSettings.ScalePercent = 0;
            ChangeScalePrice(savedPercent, false, true, false);
        }
        else
        {
            _scalePercentRestorePending = true;
        }
    }

    /// <summary>
    /// Moves protection to the position's average price. Without a matching strategic order it
    /// places a limit order at that price; otherwise it shifts the existing order by the price
    /// difference. It skips with a log when there is no position or symbol, and refuses with a log
    /// and a toast when unrealized profit in money is negative.
    /// </summary>
    internal void SetSLToBreakeven()
    {
        using var activity = StartDiagnosticsActivity(nameof(SetSLToBreakeven), null);

        Symbol? symbol = Symbol;
        Position? position = Position;
        if (position == null || symbol == null)
        {
            LogBreakevenSkipped(position == null ? "NoPosition" : "NoSymbol", null);
            return;
        }

        if (position.GetUnrealizedProfit(
            ProgramCore.ConfigManager.Trade.CalculateAveragePrice, ProfitDisplayType.Money) < 0)
        {
            LogBreakevenSkipped("NegativeUnrealizedProfit", null);
            ProgramCore.LogManager.Logging(
                AppNotification.CantSetSLToBreakeven, symbol.Title);
            ProgramCore.Notifier.PublishToast(AppNotification.CantSetSLToBreakeven);
            return;
        }

        // Takes the strategic order on the side opposite the position: Sell when quantity is
        // positive, Buy otherwise. ActiveConnection is dereferenced with the null-forgiving
        // operator.
        Order? order = TradingCore.TradingSystem.StrategicOrderHandler
            .GetStrategicOrders(ActiveConnection!, symbol)
            .Find(s => s.Side == (position.Quantity > 0 ? Braroro.Enums.OrderSide.Sell : Braroro.Enums.OrderSide.Buy));

        long averagePrice = position.GetAveragePrice(
            ProgramCore.ConfigManager.Trade.CalculateAveragePrice);

        if (order == null)
        {
            // TradingIndicator is SlTp only for the duration of PlaceOrder; the finally block
            // resets it to None even if placing throws.
            TradingIndicator = IndicatorState.SlTp;
            try
            {
                PlaceOrder(averagePrice, null,
                    symbol.GetRealQuantity(position.Quantity),
                    OrderSide.Buy,
                    OrderType.Limit, false);
            }
            finally
            {
                TradingIndicator = IndicatorState.None;
            }
        }
        else
        {
            // Prices are long values, and the difference is passed to ModifyOrders as a shift.
            // Example: average 10050 and stop 10000 give diff 50; diff 0 means the stop already
            // sits at breakeven, so only a notification is sent. StopPrice must have a value here.
            var diff = averagePrice - order.StopPrice!.Value;
            if (diff != 0)
            {
                ModifyOrders(new HashSet<Order> { order }, diff);
                NotifyBreakevenResult(AppNotification.DomTradeActionCompleted, "BreakevenModifyRequested", null, order, null);
            }
            else
            {
                NotifyBreakevenResult(AppNotification.DomTradeActionCompleted, "AlreadyAtBreakeven", null, order, null);
            }
        }
    }

    /// <summary>
    /// Derives the five USDT presets from the lot presets as lots * real best ask, rounded to two
    /// decimals with banker's rounding. SaveVolumeValue receives the unrounded amount. Without a
    /// best ask, price is 0, so every USDT value becomes 0. Example: 0.5 lots at 62000.125 gives
    /// 31000.0625, stored as 31000.06.
    /// </summary>
    internal void RecalculateVolumesFromLots(VolumesConfig volumesConfig)
    {
        Symbol? symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        decimal purchasingPower = GetPurchasingPower();
        decimal price = BestAsk == long.MaxValue ? 0 : symbol.GetRealPrice(BestAsk);
        var lots = volumesConfig.Volumes[LocalVolumeModeType.Lot];
        var usdt = volumesConfig.Volumes[LocalVolumeModeType.USDT];

        // Each volume array must hold at least five entries, the count that
        // EnsureGlobalVolumeSettingsAreApplied treats as complete.
        for (var i = 0; i < 5; i++)
        {
            decimal usdtValue = lots[i] * price;
            usdt[i] = decimal.Round(usdtValue, 2, MidpointRounding.ToEven);
            SaveVolumeValue(volumesConfig, i, purchasingPower, usdtValue);
        }
    }

    /// <summary>
    /// Works in the reverse direction. Each USDT preset is turned into the symbol's long price form
    /// and converted to lots by ConvertPriceInLots against the raw best ask, which is passed as 0
    /// when there is no best ask.
    /// </summary>
    internal void RecalculateVolumesFromUSDT(VolumesConfig volumesConfig)
    {
        Symbol? symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        decimal purchasingPower = GetPurchasingPower();
        long price = BestAsk == long.MaxValue ? 0 : BestAsk;
        var lots = volumesConfig.Volumes[LocalVolumeModeType.Lot];
        var usdt = volumesConfig.Volumes[LocalVolumeModeType.USDT];

        for (var i = 0; i < 5; i++)
        {
            decimal usdtValue = usdt[i];
            long longValue = symbol.GetLongPrice(usdtValue);
            lots[i] = ConvertPriceInLots(longValue, price);
            SaveVolumeValue(volumesConfig, i, purchasingPower, usdtValue);
        }
    }

    /// <summary>
    /// Computes each USDT preset from the percent presets and current purchasing power, then
    /// derives lots from that amount. Unlike the lot and USDT variants, it does not call
    /// SaveVolumeValue.
    /// </summary>
    internal void RecalculateVolumesFromPercent(VolumesConfig volumesConfig)
    {
        Symbol? symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        // For percent mode, force use of current purchasing power to get accurate percent calculations
        decimal purchasingPower = GetPurchasingPower();

        long price = BestAsk == long.MaxValue ? 0 : BestAsk;

        var lots = volumesConfig.Volumes[LocalVolumeModeType.Lot];
        var usdt = volumesConfig.Volumes[LocalVolumeModeType.USDT];
        var percent = volumesConfig.Volumes[LocalVolumeModeType.PercentFromPurchasingPower];
        for (var i = 0; i < 5; i++)
        {
            decimal percentValue = percent[i];
            // Example: purchasing power 2000 and 2.5 percent give 2000 * 2.5 / 100 = 50 USDT,
            // stored rounded to two decimals.
            decimal usdtValue = purchasingPower * percentValue / 100;
            usdt[i] = decimal.Round(usdtValue, 2, MidpointRounding.ToEven);
            long longValue = symbol.GetLongPrice(usdtValue);
            lots[i] = ConvertPriceInLots(longValue, price);
        }
    }

    /// <summary>
    /// Here the USDT presets are the margin requirement of each leverage preset, and lots are
    /// derived from that amount against the best ask.
    /// </summary>
    internal void RecalculateVolumesFromLeverage(VolumesConfig volumesConfig)
    {
        Symbol? symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        long price = BestAsk == long.MaxValue ? 0 : BestAsk;

        var lots = volumesConfig.Volumes[LocalVolumeModeType.Lot];
        var usdt = volumesConfig.Volumes[LocalVolumeModeType.USDT];
        var leverage = volumesConfig.Volumes[LocalVolumeModeType.Leverage];

        for (var i = 0; i < 5; i++)
        {
            decimal value = leverage[i];
            // A null margin requirement becomes 0, which gives 0 USDT and the lots for a zero
            // amount.
            decimal marginReq = CalculateMarginRequirement(value) ?? 0;
            usdt[i] = decimal.Round(marginReq, 2, MidpointRounding.ToEven);
            long longValue = symbol.GetLongPrice(marginReq);
            lots[i] = ConvertPriceInLots(longValue, price);
        }
    }

    /// <summary>
    ///     Converts USDT amount to lot count and percent of purchasing power.
    /// </summary>
    /// <param name="usdtValue">USDT amount value.</param>
    /// <returns>Tuple containing lots count and percent value.</returns>
    internal (decimal lotValue, decimal percentValue) RecalculateFromUSDT(decimal usdtValue)
    {
        var symbol = Symbol;
        long price = BestAsk;

        // Unlike the bulk methods, a zero input, a missing best ask or no symbol returns (0, 0)
        // instead of converting with price 0.
        if (usdtValue == 0 || price == long.MaxValue || symbol == null)
        {
            return (0, 0);
        }

        long longValue = symbol.GetLongPrice(usdtValue);
        decimal lotValue = ConvertPriceInLots(longValue, price);
        decimal percentValue = CalculateVolumePercent(usdtValue);

        return (lotValue, percentValue);
    }

    /// <summary>
    ///     Converts lot count to USDT and percent of purchasing power.
    /// </summary>
    /// <param name="lotValue">Lot count value.</param>
    /// <returns>Tuple containing USDT value and percent value.</returns>
    internal (decimal usdtValue, decimal percentValue) RecalculateFromLot(decimal lotValue)
    {
        var symbol = Symbol;
        long price = BestAsk;

        if (lotValue == 0 || price == long.MaxValue || symbol == null)
        {
            return (0, 0);
        }

        // Lots are priced at the real best ask. Only the USDT part is rounded to two decimals; the
        // percent is returned as computed.
        decimal usdtValue = lotValue * symbol.GetRealPrice(price);
        decimal percentValue = CalculateVolumePercent(usdtValue);

        return (decimal.Round(usdtValue, 2, MidpointRounding.ToEven), percentValue);
    }

    /// <summary>
    ///     Converts percent value to USDT and lot count.
    /// </summary>
    /// <param name="percentValue">Percent of purchasing power value.</param>
    /// <returns>Tuple containing USDT value and lot count.</returns>
    internal (decimal usdtValue, decimal lotValue) RecalculateFromPercent(decimal percentValue)
    {
        var symbol = Symbol;
        long price = BestAsk;

        if (percentValue == 0 || price == long.MaxValue || symbol == null)
        {
            return (0, 0);
        }

        // Example: purchasing power 1500 and percent 10 give 150 USDT, which is then converted to
        // lots at the best ask.
        decimal usdtValue = GetPurchasingPower() * percentValue / 100;
        long longValue = symbol.GetLongPrice(usdtValue);
        decimal lotValue = ConvertPriceInLots(longValue, price);

        return (decimal.Round(usdtValue, 2, MidpointRounding.ToEven), lotValue);
    }

    /// <summary>
    ///     Converts leverage value to USDT (margin requirement) and lot count.
    /// </summary>
    /// <param name="value">Leverage value.</param>
    /// <returns>Tuple containing USDT value (margin req) and lot count.</returns>
    internal (decimal usdtValue, decimal lotValue) RecalculateFromLeverage(decimal value)
    {
        var symbol = Symbol;
        long price = BestAsk;

        if (value == 0 || price == long.MaxValue || symbol == null)
        {
            return (0, 0);
        }

        // A null margin requirement becomes 0, so the lot value is derived from a zero amount.
        decimal usdtValue = CalculateMarginRequirement(value) ?? 0;
        long longValue = symbol.GetLongPrice(usdtValue);
        decimal lotValue = ConvertPriceInLots(longValue, price);

        return (decimal.Round(usdtValue, 2, MidpointRounding.ToEven), lotValue);
    }

    internal void UpdateVolumesFromGlobalSettings()
    {
        // Refreshes the volumes first, then the deals area bounds and volume buttons, and finally
        // the middle. The deals area calls are skipped when there is no owner window or deals
        // area.
        UpdateVolumes();

        OwnerWindow?.DealsArea?.UpdateBounds();
        OwnerWindow?.DealsArea?.UpdateVolumeButtons();
        UpdateMiddle();
    }

    internal void ClearInstrument()
    {
        // Group DOMs keep their instrument; any other DOM is reset by passing a null connection
        // and a null symbol to UpdateSymbol.
        if (!IsGroup)
        {
            UpdateSymbol(new SelectedSymbolArgs(null, null), false);
        }
    }

    /// <summary>
    /// Copies the exchange's global futures or spot volume settings into this DOM's volume config,
    /// unless the local config is locked, or is already current and complete.
    /// </summary>
    internal void EnsureGlobalVolumeSettingsAreApplied()
    {
        var symbol = Symbol;
        if (symbol == null)
        {
            return;
        }

        var globalVolumes = TradingCore.ExchangeStorage.GetGlobalVolumes(symbol.Exchange);
        var volumesConfig = UserSettings.VolumesConfig;

        // Complete means all four modes are present and each holds exactly five values.
        bool hasCompleteVolumes =
            volumesConfig?.Volumes is { } v &&
            v.TryGetValue(LocalVolumeModeType.Lot, out var lotArr) &&
            lotArr is { Length: 5 } &&
            v.TryGetValue(LocalVolumeModeType.USDT, out var usdtArr) &&
            usdtArr is { Length: 5 } &&
            v.TryGetValue(LocalVolumeModeType.PercentFromPurchasingPower, out var pctArr) &&
            pctArr is { Length: 5 } &&
            v.TryGetValue(LocalVolumeModeType.Leverage, out var levArr) &&
            levArr is { Length: 5 };

        // Skip if no global timestamp to apply AND this volume already has complete volumes
        if ((volumesConfig != null && !volumesConfig.NeedLoadGlobal
                                   && !volumesConfig.IsLocked
                                   && globalVolumes.LastAppliedTimestamp <= UserSettings.VolumesConfig.LastChangedTimestamp) && hasCompleteVolumes)
        {
            // Reached when global loading is not pending, the config is unlocked, the global
            // timestamp is not newer than the local change, and the volumes are complete. Example:
            // global 100 and local 120 with complete arrays skip; global 130 applies.
            return;
        }

        // A locked config is never overwritten by global settings. This check also covers the
        // cases where the skip above did not apply.
        if (UserSettings.VolumesConfig.IsLocked)
        {
            return;
        }

        // Не повторяем применение для этого DOM, если глобальные настройки были неактуальны
        UserSettings.VolumesConfig.NeedLoadGlobal = false;

        // NeedLoadGlobal has already been cleared at this point. Futures settings are used only
        // for SymbolType.Future, and spot settings for every other type.
        VolumeSettings settings = symbol.Type == SymbolType.Future
            ? globalVolumes.FuturesSettings
            : globalVolumes.SpotSettings;

        UserSettings.VolumesConfig.ApplyGlobalSettings(settings, this);
        // The local timestamp takes the global one, so the next call skips unless the global
        // settings change or the volumes become incomplete.
        UserSettings.VolumesConfig.LastChangedTimestamp = globalVolumes.LastAppliedTimestamp;
        VolumesConfigLogger.LogVolumesChanged(symbol, UserSettings.VolumesConfig);
    }
}
