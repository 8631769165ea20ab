/*
 * Runs the main window's header strip. It holds the exchange connection buttons, a messages
 * button, settings and an about menu. Each button opens a ContextMenuWindow through
 * ProgramCore.ContextMenuManager and places it centred under the button, just below the header.
 * Three window fields track the open pop-ups, and the click handlers keep the connections flyout
 * and the message list from being open together. Clicking a button whose pop-up is already open
 * closes it. A separate single-message pop-up is shown by ShowBraroroMessage and closed when the
 * list opens, while most menu actions send messages over ProgramCore.BusService or open external
 * pages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables.Notifications;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.ViewModels;
using TradeApp.Windows;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Controls.MainWindow;

public partial class HeaderPanel : UserControl
{
    /// <summary>
    /// Null when DataContext is unset or is not a MainWindowViewModel, so every handler that needs
    /// the main window checks it before use.
    /// </summary>
    internal MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;
    /// <summary>
    /// Non-null while a connections flyout is open; then the next connections button click closes
    /// it instead of opening another. Flyout_Closed resets it.
    /// </summary>
    private ContextMenuWindow? _connectionsFlyout;

    /// <summary>
    /// Pop-up for one unread message, created by ShowBraroroMessage and cleared by
    /// HideBraroroMessage.
    /// </summary>
    private ContextMenuWindow? _braroroMessageWindow;

    private MessageRecord? _currentMessage; //Текущее (НЕ прочитанное) сообщение. Null - чтения нет

    /// <summary>
    /// Non-null while the full message list is open; cleared by AllMessages_Closed or
    /// HideBraroroMessages.
    /// </summary>
    private ContextMenuWindow? _allBraroroMessagesWindow;

    public HeaderPanel()
    {
        // InitializeComponent must run first, since the next two calls use the named controls it
        // creates.
        InitializeComponent();
        CreateExchangeTags();
        CreateProductHeaderExtension();
    }

    /// <summary>
    /// Gives each connections button its ExchangeType as Tag, so the one shared
    /// ConnectionsButton_Click handler knows which exchange to show. That handler casts Tag
    /// directly, so any button wired to it must carry an ExchangeType or no tag at all.
    /// </summary>
    private void CreateExchangeTags()
    {
        BinanceConnectionsButton.Tag = ExchangeType.Binance;
        BinanceBraroroConnectionsButton.Tag = ExchangeType.BinanceBraroro;
        BybitConnectionsButton.Tag = ExchangeType.Bybit;
        BybitBraroroConnectionsButton.Tag = ExchangeType.BybitBraroro;
        OKXConnectionsButton.Tag = ExchangeType.OKX;
        GateIoConnectionsButton.Tag = ExchangeType.GateIo;
        BitgetConnectionsButton.Tag = ExchangeType.Bitget;
        MexcConnectionsButton.Tag = ExchangeType.Mexc;
        KucoinConnectionsButton.Tag = ExchangeType.Kucoin;
        AsterConnectionsButton.Tag = ExchangeType.Aster;
        HyperliquidConnectionsButton.Tag = ExchangeType.Hyperliquid;
    }

    /// <summary>
    /// In prop product mode the financial results button is hidden and a status control is added to
    /// ProductStatusHost; otherwise the header keeps its declared layout.
    /// </summary>
    private void CreateProductHeaderExtension()
    {
        if (ProductContext.Current.IsProp)
        {
            FinResButton.IsVisible = false;
            ProductStatusHost.Children.Add(new PropBraroroInfrastructureStatusControl());
            return;
        }
    }

    #region Кнопки шапки

    /// <summary>
    /// Runs on Click alongside the bound command of the header's action buttons, moving focus away
    /// from docked panels.
    /// </summary>
    private void ActionButton_Click(object? sender, RoutedEventArgs a) => DockingManager.ClearFocus(this);

    /// <summary>
    /// Нажатие на кнопку "Подключение"
    /// </summary>
    private void ConnectionsButton_Click(object? sender, RoutedEventArgs a)
    {
        //Если мы окно подключения открыто - тогда закрываем его при нажатии на кнопку
        if (_connectionsFlyout != null)
        {
            // Any connections button closes an open flyout, even one showing another exchange, so
            // switching exchanges takes a second click. The field is reset by Flyout_Closed, not
            // here.
            _connectionsFlyout.Close();
            return;
        }

        //Если мы окно сообщений открыто - тогда закрываем его при нажатии на кнопку
        _allBraroroMessagesWindow?.Close();

        //Создание окна подключения
        if (sender is not Button button || button.Tag == null) return;
        // The exchange comes from the Tag set in CreateExchangeTags; buttons without a tag
        // returned above.
        var connectionsControl = new ExchangeConnectionsFlyoutControl
        {
            ExchangeType = (ExchangeType)button.Tag,
            MainWindow = ViewModel?.MainWindow
        };

        _connectionsFlyout = new ContextMenuWindow([connectionsControl])
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Flyout_Closed resets the field, which is what lets the next click open a new flyout.
        _connectionsFlyout.Closed += Flyout_Closed;

        //Открытие окна
        if (Parent is not Visual headerVisual) return;
        ProgramCore.ContextMenuManager.ShowContextMenu(_connectionsFlyout, this, button.Bounds.TopLeft);

        //Обновление позиции всплывающего окна
        PixelPoint position = headerVisual.PointToScreen(new Point(button.Bounds.X - _connectionsFlyout.DesiredSize.Width / 2 + button.Bounds.Width / 2, Bounds.Y + Bounds.Height));
        _connectionsFlyout.Position = position;
    }

    /// <summary>
    /// Нажатие на кнопку "Сообщения Braroro"
    /// </summary>
    private void NotificationsButton_Click(object? sender, RoutedEventArgs a)
    {
        //Закрытие всех всплывающих окон
        if (_allBraroroMessagesWindow != null)
        {
            // A second click while the list is open only closes it.
            HideBraroroMessages();
            return;
        }    
        _connectionsFlyout?.Close();
        // Passing false also clears _currentMessage, so the single-message pop-up is dropped
        // rather than just hidden.
        HideBraroroMessage(false);

        if (sender is not Button button) return;

        //Отображение всех сообщений
        _allBraroroMessagesWindow = new ContextMenuWindow([new BraroroMessages.BraroroMessagesControl(this)])
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        _allBraroroMessagesWindow.SetZeroPadding();
        _allBraroroMessagesWindow.Closed += AllMessages_Closed;

        ProgramCore.ContextMenuManager.ShowContextMenu(_allBraroroMessagesWindow, this, button.Bounds.TopLeft);

        var mainWindow = ViewModel?.MainWindow;
        if (Parent is Visual headerVisual)
        {
            // Without a main window the list is centred as in ConnectionsButton_Click. With one,
            // the widths are multiplied by the screen scaling and the point is handed to
            // AdjustWindowPosition together with that screen's working area.
            if (mainWindow == null)
            {
                PixelPoint position = headerVisual.PointToScreen(new Point(button.Bounds.X - _allBraroroMessagesWindow.DesiredSize.Width / 2 + button.Bounds.Width / 2, Bounds.Y + Bounds.Height));
                _allBraroroMessagesWindow.Position = position;
            }
            else
            {
                var screen = UserControlUtility.GetScreen(mainWindow, headerVisual.PointToScreen(new Point(button.Bounds.Position.X, button.Bounds.Position.Y)));
                // If no screen is found, scaling falls back to 1 and the working area to its
                // default value.
                double scaling = screen?.Scaling ?? 1;
                var workAreaPixels = screen?.WorkingArea ?? default;
                var desiredPoint = headerVisual.PointToScreen(new Point(button.Bounds.X - _allBraroroMessagesWindow.DesiredSize.Width * scaling / 2 + button.Bounds.Width * scaling / 2, Bounds.Y + Bounds.Height));
                UserControlUtility.AdjustWindowPosition(desiredPoint, scaling, workAreaPixels, null, _allBraroroMessagesWindow);
            }
        }

        // Opening the list counts as reading every message.
        BraroroLK.ReadAllMessagesAsync();
    }

    /// <summary>
    /// Нажатие на кнопку "Настройки"
    /// </summary>
    private void SettingsButton_Click(object? sender, RoutedEventArgs a)
    {
        // Settings opens only when there is a main window to act as owner.
        var mainWindow = ViewModel?.MainWindow;
        if (mainWindow == null) return;
        SettingsWindow.ShowInstance(this, mainWindow, 0, null);
    }

    /// <summary>
    /// Нажатие на кнопку "О программе"
    /// </summary>
    private void AboutButton_Click(object? sender, RoutedEventArgs args)
    {
        if (Parent is not Visual headerVisual) return;

        // ShowContextMenu gets CreateAboutWindow as a factory and the name "AboutContextMenu". A
        // null result means no menu was shown, so there is nothing to place.
        var contextMenu = ProgramCore.ContextMenuManager
            .ShowContextMenu(CreateAboutWindow, this, AboutButton.Bounds.TopLeft, "AboutContextMenu");
        if (contextMenu == null) return;
        var mainWindow = ViewModel?.MainWindow;
        if (mainWindow == null)
        {
            PixelPoint position = headerVisual.PointToScreen(new Point(AboutButton.Bounds.X - contextMenu.DesiredSize.Width / 2 + AboutButton.Bounds.Width / 2, Bounds.Y + Bounds.Height));
            contextMenu.Position = position;
        }
        else
        {
            var screen = UserControlUtility.GetScreen(mainWindow, headerVisual.PointToScreen(new Point(AboutButton.Bounds.Position.X, AboutButton.Bounds.Position.Y)));
            // On macOS the scaling is fixed at 1; elsewhere the screen's scaling is used with the
            // same centring as the message list.
            double scaling = ProgramCore.IsMacOS ? 1 : (screen?.Scaling ?? 1);
            var workAreaPixels = screen?.WorkingArea ?? default;
            var desiredPoint = headerVisual.PointToScreen(new Point(AboutButton.Bounds.X - contextMenu.DesiredSize.Width * scaling / 2 + AboutButton.Bounds.Width * scaling / 2, Bounds.Y + Bounds.Height));
            UserControlUtility.AdjustWindowPosition(desiredPoint, scaling, workAreaPixels, null, contextMenu);
        }
    }

    /// <summary>
    /// Builds the about menu from top to bottom. It starts with an update item only when
    /// MainWindowViewModel.HasUpdates is set, then the version line. Separator-divided groups
    /// follow for the support report and logs, then help and chat links and the about dialog, with
    /// a QR code item last. menuName is passed through to the window.
    /// </summary>
    private ContextMenuWindow CreateAboutWindow(string? menuName)
    {
        var items = new List<Control>();

        if (MainWindowViewModel.HasUpdates)
        {
            // Highlighted in green; a missing localized caption becomes empty text.
            ContextMenuItem updateMenuItem = new()
            {
                Name = "UpdateMenuItem",
                ItemText =
                {
                    Text = ProgramCore.Localizer["UpdateAvailableCaption"] ?? ""
                },
                Background = ColorsUtility.GetBrush("notification_green_brush"),
                Foreground = ColorsUtility.GetBrush("text_black_brush")
            };
            updateMenuItem.OnClick += UpdateMenuItem_OnClick;
            items.Add(updateMenuItem);
        }

        // Disabled, so it only displays the version and reacts to no click.
        ContextMenuItem versionMenuItem = new()
        {
            Name = "VersionMenuItem", IsEnabled = false,
            ItemText = { Text = MainWindowViewModel.VersionStr, Foreground = ColorsUtility.GetBrush("text_03_brush") }
        };
        items.Add(versionMenuItem);

        items.Add(new Separator { Margin = new Thickness(0, 1), Height = 3 });

        ContextMenuItem supReportMenuItem = new()
        {
            Name = "SupReportMenuItem",
            ItemText = { Text = ProgramCore.Localizer["SupReportMenuCaption"] },
            ToolTip = ProgramCore.Localizer["SupReportMenuHint"]
        };
        supReportMenuItem.OnClick += SupReportMenuItem_OnClick;
        items.Add(supReportMenuItem);

        ContextMenuItem logsMenuItem = new()
        {
            Name = "LogsMenuItem", ItemText = { Text = ProgramCore.Localizer["LogsMenuCaption"] },
            ToolTip = ProgramCore.Localizer["LogsMenuHint"]
        };
        logsMenuItem.OnClick += LogsMenuItem_OnClick;
        items.Add(logsMenuItem);

        items.Add(new Separator { Margin = new Thickness(0, 1), Height = 3 });

        ContextMenuItem documentationMenuItem = new()
        {
            Name = "DocumentationMenuItem",
            ItemText = { Text = ProgramCore.Localizer["DocumentationMenuCaption"] },
            ToolTip = ProgramCore.Localizer["DocumentationMenuHint"]
        };
        documentationMenuItem.OnClick += DocumentationMenuItem_OnClick;
        items.Add(documentationMenuItem);

        ContextMenuItem supportMenuItem = new()
        {
            Name = "SupportMenuItem", ItemText = { Text = ProgramCore.Localizer["TelegramChatCaption"] }
        };
        supportMenuItem.OnClick += SupportMenuItem_OnClick;
        items.Add(supportMenuItem);

        ContextMenuItem botMenuItem = new()
        {
            Name = "BotMenuItem", ItemText = { Text = ProgramCore.Localizer["TelegramBotCaption"] },
            ToolTip = ProgramCore.Localizer["TelegramBotHint"]
        };
        botMenuItem.OnClick += BotMenuItem_OnClick;
        items.Add(botMenuItem);

        ContextMenuItem aboutMenuItem = new()
        {
            Name = "AboutMenuItem", ItemText = { Text = ProgramCore.Localizer["AboutMenuCaption"] }
        };
        aboutMenuItem.OnClick += AboutMenuItem_OnClick;
        items.Add(aboutMenuItem);

        items.Add(new Separator { Margin = new Thickness(0, 1), Height = 3 });

        QRCodeContextItem qrMenuItem = new()
        {
            Name = "QrMenuItem", ItemText = { Text = "iOS/Android" }
        };
        qrMenuItem.SetQrCodeFromSvg("https://app.trading.example/trading_app/");
        items.Add(qrMenuItem);

        // Manual startup location lets the caller's positioning code set Position after showing.
        return new ContextMenuWindow(items, menuName) { WindowStartupLocation = WindowStartupLocation.Manual };
    }

    #endregion

    #region Показ сообщений

    /// <summary>
    /// Brings back the newest unread message as a pop-up. It can be called from any thread, since
    /// only the display step is dispatched to the UI thread.
    /// </summary>
    internal async Task RestoreBraroroMessageStateAsync(TradeApp.MainWindow owner)
    {
        // The current message is the newest one not read yet (the list is kept newest first); a
        // missing one or one with the empty id means there is nothing to restore.
        MessageRecord? currentMessage;
        using (BraroroLK.MessagesLocker.EnterScope())
            currentMessage = BraroroLK.MessagesSource.Find(x => !x.IsSeen);
        //Включение отображения сообщения для текущего сообщения, если оно есть
        if (currentMessage != null && currentMessage.ID != Guid.Empty)
        {
            // Showing the pop-up is dispatched to the UI thread.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowBraroroMessage(currentMessage));
        }
    }
    /// <summary>
    /// Replaces any shown message: HideBraroroMessage(false) closes the old pop-up and clears
    /// _currentMessage before the new one is recorded.
    /// </summary>
    internal void ShowBraroroMessage(MessageRecord message)
    {
        HideBraroroMessage(false);
        _currentMessage = message;
        var control = new BraroroMessages.BraroroMessageControl(this, message);
        // A separate window that neither hides on deactivation nor stays on top, so it remains
        // until closed explicitly.
        _braroroMessageWindow = new ContextMenuWindow([control])
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            HideOnDeactivating = false, //Отключаем автоисчезновение
            IsTopMost = false, //Отключаем верхний уровень
            Background = new SolidColorBrush(ColorsUtility.GetColor("primary"), 1),
            IsSeparateWindow = true
        };
        _braroroMessageWindow.SetZeroPadding();

        if (Parent is not Visual) return;
        ProgramCore.ContextMenuManager.ShowContextMenu(_braroroMessageWindow, this, NotificationButton.Bounds.TopLeft);
        UpdateBraroroMessageWindowPosition();    //Устанавливает позицию окна в зависимости от позиции HeaderPanel
    }
    /// <summary>
    /// With isChangedByWindowState true the window closes but _currentMessage is kept as the
    /// current message; with false it is forgotten too. Does nothing when no pop-up is open.
    /// </summary>
    internal void HideBraroroMessage(bool isChangedByWindowState)
    {
        if (_braroroMessageWindow == null) return;

        _braroroMessageWindow.Close();
        _braroroMessageWindow = null;
        if (!isChangedByWindowState)
            _currentMessage = null;
    }

    /// <summary>
    /// Closes the list if open and clears the field at once, without waiting for
    /// AllMessages_Closed.
    /// </summary>
    internal void HideBraroroMessages()
    {
        if (_allBraroroMessagesWindow == null) return;

        _allBraroroMessagesWindow.Close();
        _allBraroroMessagesWindow = null;
    }

    /// <summary>
    /// Uses the same centring as the flyouts but takes the window's Width instead of DesiredSize.
    /// Does nothing when the header has no visual parent or no message pop-up is open.
    /// </summary>
    internal void UpdateBraroroMessageWindowPosition()
    {
        if (Parent is not Visual headerVisual) return;

        if (_braroroMessageWindow != null && headerVisual != null)
        {
            //Если окно сообщений видим - то обновляем его позицию
            PixelPoint position = headerVisual.PointToScreen(new Point(NotificationButton.Bounds.X - _braroroMessageWindow.Width / 2 + NotificationButton.Bounds.Width / 2, Bounds.Y + Bounds.Height));
            _braroroMessageWindow.Position = position;
        }
    }

    #endregion

    /// <summary>
    /// Marks presses on the header as handled, so the routed event stops bubbling to the header's
    /// ancestors.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        e.Handled = true;
    }

    /// <summary>
    /// Same as for presses: releases on the header do not bubble further.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Handled = true;
    }

    #region Методы

    /// <summary>
    /// Detaches itself before clearing the field, so the closed window keeps no handler, then tells
    /// ContextMenuManager to close its context menu.
    /// </summary>
    private void Flyout_Closed(object? o, EventArgs a)
    {
        if (_connectionsFlyout != null)
            _connectionsFlyout.Closed -= Flyout_Closed;
        _connectionsFlyout = null;
        ProgramCore.ContextMenuManager.CloseContextMenu();
    }

    /// <summary>
    /// Clearing the field lets the next notifications click open a new list.
    /// </summary>
    private void AllMessages_Closed(object? sender, EventArgs a)
    {
        if (_allBraroroMessagesWindow != null)
            _allBraroroMessagesWindow.Closed -= Flyout_Closed;
        _allBraroroMessagesWindow = null;
    }
    #endregion

    #region Ивенты

    private void ReportMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        //Сбрасывает фокус с UserControl
        DockingManager.ClearFocus(this);
    }

    /// <summary>
    /// Opens the support chat link through HttpUtility.OpenUrl.
    /// </summary>
    private void SupportMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        HttpUtility.OpenUrl("https://t.me/example_support_chat");
    }

    /// <summary>
    /// Opens the bot link the same way as the support chat.
    /// </summary>
    private void BotMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        HttpUtility.OpenUrl("https://t.me/example_listings_bot");
    }

    private void DocumentationMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        // The page path is appended to ProgramCore.KnowledgeBaseURL by plain concatenation, so the
        // base must already end with a separator.
        HttpUtility.OpenUrl(ProgramCore.KnowledgeBaseURL + "intro-terminal");
    }
    private void LogsMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        SavingManager.OpenLogsFolder();
    }
    
    private void AboutMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        // The about dialog is requested over the bus with DockingManager as both sender and
        // receiver; without a main window nothing is sent.
        if (ViewModel?.MainWindow == null) return;
        ProgramCore.BusService.SendMessage(ProgramCore.DockingManager, ProgramCore.DockingManager,
            new ShowAboutMessage(ViewModel.MainWindow));
    }

    private void UpdateMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        // Needs both the main window and its own view model, which becomes the sender of the
        // update request.
        var mainWindow = ViewModel?.MainWindow;
        if (mainWindow == null) return;
        var mainWindowViewModel = mainWindow.ViewModel;
        if (mainWindowViewModel == null) return;
        ProgramCore.BusService.SendMessage(mainWindowViewModel, ProgramCore.DockingManager,
            new ShowUpdateWindowMessage(mainWindow));
    }

    private void SupReportMenuItem_OnClick(object? sender, RoutedEventArgs a)
    {
        var mainWindow = ViewModel?.MainWindow;
        if (mainWindow == null) return;

        // The save dialog offers only .zip files.
        var fileType = new FilePickerFileType(ProgramCore.Localizer["SupReportFilterTitle"])
        {
            Patterns = new List<string>() { "*.zip" }
        };

        // The suggested name joins the localized report name, the app name and today's date as
        // day-month-year with dashes. The date uses the invariant culture, so the name does not
        // vary with locale.
        var options = new FilePickerSaveOptions
        {
            SuggestedFileName =
                $"{ProgramCore.Localizer["SupReportReportName"]} {Program.DefaultAppName} ({DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)})",
            Title = ProgramCore.Localizer["ExportSupReportDialogTitle"],
            DefaultExtension = "zip",
            FileTypeChoices = [fileType],
        };

        // No dialog is opened here: the options travel in an ExportSupReportMessage sent from the
        // active docked window to DockingManager.
        var activeWindow = ProgramCore.DockingManager.ActiveWindow;

        ProgramCore.BusService.SendMessage(activeWindow, ProgramCore.DockingManager,
            new ExportSupReportMessage(mainWindow, options));
    }
    #endregion
}
