/*
 * Main window of the trading terminal. It routes keys to the hotkey manager, turns rendering of
 * the layout's order-book and chart views off while minimized, lets the user drag or maximize the
 * window from its header panel and tab strip, and decides the render mode from the window's pixel
 * width. Closing is intercepted: the request is cancelled, a confirmation dialog is shown, and the
 * chosen result then closes the view model and either the whole application or just this workspace
 * window. The static closing flag and the shared tables widget are common to every main window
 * instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Controls.ProportionalStackPanel;
using Dock.Model.Controls;
using Dock.Model.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TradeApp.Controls.Docking;
using TradeApp.Controls.MainWindow;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Product;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Models;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.BraroroLK.Teams;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.MainWindow;
using TradeApp.Windows.Tables;

namespace TradeApp;

/// <summary>
/// Программый терминал. Главное окно
/// </summary>
sealed partial class MainWindow : TradeAppBaseHostWindow<MainWindowViewModel>, INotifiable
{
    public MainWindow()
    {
        // The chart pool is created here and disposed when the window closes, so it exists for the
        // window's whole life; the order-book pool is not assigned in this constructor.
        InitializeComponent();
        // The window's charts (ChartWindowNew) build their layers on these threads while shown in it.
        ChartRenderThreads = new(1);
        Closed += (_, _) => ChartRenderThreads.Dispose();
    }

    /// <summary>
    /// Assigned in OnOpened; any read before the window has opened throws instead of returning
    /// null.
    /// </summary>
    public UserNotificationsManager NotificationManager
    {
        get => field ?? throw new InvalidOperationException(
            "NotificationManager must be initialized before use. Call OnOpened() first.");
        private set => field = value;
    }

    #region Fields

    /// <summary>
    /// Static, so it is shared by every MainWindow: while one window's confirmation is pending or
    /// its close is in progress, closing requests for any main window pass through OnWindowClosing
    /// unconfirmed.
    /// </summary>
    private static bool _isClosing;
    /// <summary>
    /// Holds the press that may start a window drag: the first pointer move after it calls
    /// BeginMoveDrag with this press and clears it, and a release clears it without dragging.
    /// </summary>
    private PointerPressedEventArgs? _lastPointerMoveArgs;

    /// <summary>
    /// Менеджер-контроллер заголовка окна
    /// </summary>
    private WindowTitleController _titleController = null!;
    private static TradingTablesWindow? _tablesWidget;
    /// <summary>
    /// Set when the show-window button shrinks the width by 20; the next client-size change adds
    /// the 20 back and clears the flag, so the restore runs once and does not loop.
    /// </summary>
    private bool _sizeDecreased;

    /// <summary>
    /// Флаг, указывающий на то, что главное окно закрывается в результате операций с докингом.
    /// </summary>
    /// <remarks>
    /// <see langword="true"/> если главное окно принудительно закрыто в результате 
    /// переключения воркспейсов; <see langword="false"/> - в обычных случаях.
    /// </remarks>
    internal bool IsClosingByDocking
    {
        // OnWindowClosing lets the close through without confirmation while this is true.
        get => field;
        set => field = value;
    }

    /// <summary>
    /// Searched in the visual tree on every access, so it is null until the template holding the
    /// header panel exists.
    /// </summary>
    internal HeaderPanel? HeaderPanel => this.FindDescendantOfType<HeaderPanel>();
    internal IDragInstance? DragInstance { get; set; }

    internal RenderThreadPool? DOMRenderThreads { get; private set; }
    internal RenderThreadPool? ChartRenderThreads { get; private set; }

    /// <summary>
    /// Returns an empty array unless both pools exist, so UpdateRenderMode changes nothing until
    /// the order-book pool has also been assigned.
    /// </summary>
    internal RenderThreadPool[] RenderThreadPools
    {
        get
        {
            var dom = DOMRenderThreads;
            var chart = ChartRenderThreads;
            if (dom is null || chart is null)
                return [];

            return [dom, chart];
        }
    }

    #endregion

    /// <summary>
    /// Static, so one tables widget is shared by all main windows; CloseApp closes it before the
    /// layout is saved.
    /// </summary>
    internal static TradingTablesWindow? TablesWidget
    {
        get => _tablesWidget;
        set => _tablesWidget = value;
    }

    #region Event handlers

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {

        // The Topmost reset is deferred until base.OnPropertyChanged has processed the new window
        // state.
        bool updatedWindowState = false;

        if (change.Property == WindowStateProperty)
        {
            updatedWindowState = true;
            // The view model's own WindowState (a binding by that name reaches the dock window's
            // DockWindowState property of its base) follows the window's.
            if (ViewModel is not null)
                ViewModel.WindowState = WindowState;

            // выключим и включим рендер всех графиков и стаканов (это нужно при минимизации)
            List<DomViewModel> doms = ProgramCore.DockingManager.GetDOMs(ViewModel?.Layout);
            // One flag drives both order books and charts: rendering is on in every state except
            // Minimized.
            bool isDomVisible = WindowState != WindowState.Minimized;
            foreach (DomViewModel dom in doms)
                dom.OwnerWindow?.UpdateRenderVisibility(isDomVisible);

            List<ChartViewModelNew> vCharts = ProgramCore.DockingManager.GetVCharts(ViewModel?.Layout);
            foreach (ChartViewModelNew chart in vCharts)
                chart.OwnerWindow?.UpdateRenderVisibility(isDomVisible);

            // On macOS the client area extends into the title bar except in full screen.
            if (ProgramCore.IsMacOS)
                ExtendClientAreaToDecorationsHint = WindowState != WindowState.FullScreen;

            // сообщим хэдеру об изменении состояния размера окна, 
            // чтобы он мог выбрать нужный вариант иконки
            ViewModel?.HeaderViewModel.OnWindowStateChanged(WindowState);
            // Fire-and-forget: the returned task is discarded and not awaited.
            _ = (HeaderPanel?.RestoreBraroroMessageStateAsync(this));
            CompositorBalancer.NotifyRedrawMoment(this);
        }
        else if (change.Property == ClientSizeProperty)
        {
            // A resize also recomputes the atlas mode, because the threshold in UpdateRenderMode
            // depends on the client width.
            CompositorBalancer.NotifyRedrawMoment(this);
            UpdateRenderMode();

            if (_sizeDecreased)
            {
                _sizeDecreased = false;
                Width += 20;
            }

            UpdateAlertPosition();
        }

        if (change.Property == ViewModelProperty && ViewModel is not null)
        {
            // When a view model is attached, the window takes its state from the view model, the
            // reverse of the window-state branch above.
            WindowState = ViewModel.WindowState;
            // The global-hook error toast is published once, only by the view model marked IsMain,
            // and the flag is then cleared so later windows skip it.
            if (ProgramCore.NeedNotifyAboutGlobalHook && ViewModel.IsMain)
            {
                ProgramCore.Notifier.PublishToast
                    (AppNotification.GlobalHandleHotkeysError);
                ProgramCore.NeedNotifyAboutGlobalHook = false;
            }
        }

        base.OnPropertyChanged(change);

        if (updatedWindowState)
        {
            // Setting false first guarantees a real property change, so the platform reapplies
            // Topmost even when the configured value equals the current one.
            Topmost = false;
            Topmost = ProgramCore.ConfigManager.General.DisplayOnTop;
            UpdateAlertPosition();
        }
    }


    /// <summary>
    /// Пробрасывает горячих клавиш на менеджер
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        // A key consumed by the hotkey manager is marked handled and never reaches the base
        // handler.
        if (HotKeysManager.OnKeyUp(e))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyUp(e);
    }

    /// <summary>
    /// Пробрасывает горячих клавиш на менеджер
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (HotKeysManager.OnKeyDown(e))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// Открытие окна
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        UpdateWindowIcon();
        
        // From here on NotificationManager is readable; before this point its getter throws.
        NotificationManager = new UserNotificationsManager(this);
        _titleController = new WindowTitleController(this, ProgramCore.DockingManager);
        // Team alerts from the other members show in the window's team-alert control.
        TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived += OnBraroroAlertReceived;
        // The handler is removed on Closed so the static team event does not keep calling, or keep
        // alive, a closed window.
        Closed += (_, _) => TradeApp.TradingSystem.TradingCore.BraroroLK.BraroroTeams.OnAlertReceived -= OnBraroroAlertReceived;
    }

    #endregion

    /// <summary>
    /// Безопасное завершение работы приложения
    /// </summary>
    private static void CloseApp()
    {
        // IsShutdown is true only while the tables widget closes, then reset before the layout is
        // saved to the database and the application is shut down.
        ProgramCore.IsShutdown = true;

        // Иначе крашим приложение. Особенность fluent темы.
        // Вернется к OnClosing в любом случае.
        _tablesWidget?.Close();

        ProgramCore.IsShutdown = false;

        ProgramCore.DockingManager.SaveToDB();

        ProgramCore.ShutdownApplication();
    }

    /// <summary>
    /// Проверяет, является ли объект панелью PART_TabStripDockPanel.
    /// </summary>
    private static bool IsPartTabStripDockPanel(object? obj)
        => obj is DockPanel d && d.Name != null &&
           d.Name.Equals("PART_TabStripDockPanel", StringComparison.Ordinal);

    /// <summary>
    /// Устанавливает иконку окна, указанную в продукте.
    /// Если продукт не инициализирован, то ничего не делает.
    /// </summary>
    private void UpdateWindowIcon()
    {
        // Without an initialized product the window keeps whatever icon it already has.
        if (!ProductContext.IsInitialized) return;

        var iconUri = new Uri(ProductContext.Current.IconAssetUri);

        Icon = new WindowIcon(AssetLoader.Open(iconUri));
    }

    private void PanelOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _lastPointerMoveArgs = null;
    }

    private void PanelOnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_lastPointerMoveArgs is not null)
        {
            BeginMoveDrag(_lastPointerMoveArgs);
            _lastPointerMoveArgs = null;
        }
    }

    private void OnDockManagerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses whose source is a StackPanel with a data context of exactly
        // MainWindowViewModel count (derived types do not); a double click toggles Maximized and
        // Normal, any other click count arms a drag.
        if (e.Source is StackPanel stackPanel && stackPanel.DataContext?.GetType() == typeof(MainWindowViewModel))
        {
            if (e.ClickCount == 2)
                WindowState = WindowState != WindowState.Maximized
                    ? WindowState.Maximized
                    : WindowState.Normal;
            else
                _lastPointerMoveArgs = e;
        }
    }

    private void OnTabStripDockPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Same logic for the tab strip: from any state other than Maximized, including Minimized,
        // a double click maximizes.
        if (IsPartTabStripDockPanel(e.Source))
        {
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
            else
                _lastPointerMoveArgs = e;
        }
    }

    private void OnTabStripDockPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_lastPointerMoveArgs is not null)
        {
            BeginMoveDrag(_lastPointerMoveArgs);
            _lastPointerMoveArgs = null;
        }
    }

    private void OnTabStripDockPanelPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Unlike PanelOnPointerReleased, this clears the pending press only when the release comes
        // from the tab strip panel itself.
        if (IsPartTabStripDockPanel(e.Source))
            _lastPointerMoveArgs = null;
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Emergency closing, authorization, restart, a running update, a docking-driven close, or
        // a close already in progress all skip the confirmation.
        if (_isClosing || IsClosingByDocking
            || ProgramCore.IsEmergencyClosing || ProgramCore.IsAuthorization 
            || ProgramCore.IsRestarting || ProgramCore.UpdateManager.UpdatingState != AppUpdatingState.None)
        {
            e.Cancel = false;
            return;
        }

        _isClosing = true;

        // Take(2) stops counting at two; exactly one open main window means the last window is
        // closing, so the app-closing dialog is shown, otherwise the workspace dialog with its
        // extra option.
        if (((IClassicDesktopStyleApplicationLifetime)Application.Current?.ApplicationLifetime!).Windows
                .Where(item => item is MainWindow).Take(2).Count() == 1)
            ShowWindowClosingConfirmationWindow();
        else
            ShowWorkspaceClosingConfirmationWindow();
        // This close request is always cancelled; the real close happens later, from the dialog's
        // result.
        e.Cancel = true;
    }

    private async void ShowWindowClosingConfirmationWindow()
    {
        // If the top level is not a Window, the flag is reset so a later close attempt can ask
        // again.
        if (TopLevel.GetTopLevel(this) is not Window mainWindow)
        {
            _isClosing = false;
            return;
        }

        var confirmationWindow = new WindowClosingConfirmationWindow();
        // ConfigureAwait(true) resumes on the UI thread, which the window calls after the dialog
        // need.
        var result = await confirmationWindow.ShowDialog<WorkspaceClosingConfirmationViewModel.
            WorkspaceConfirmationResult>(mainWindow).ConfigureAwait(true);

        switch (result)
        {
            case WorkspaceClosingConfirmationViewModel.WorkspaceConfirmationResult.Cancel:
                _isClosing = false;
                break;
            // The flag stays set here, so further closing events during shutdown pass through
            // OnWindowClosing.
            case WorkspaceClosingConfirmationViewModel.WorkspaceConfirmationResult.CloseApp:
                CloseViewModel();
                CloseApp();
                break;
            default:
                // Any result other than Cancel or CloseApp throws from this async void method.
                throw new NotSupportedException("WorkspaceConfirmationResult new result was added.");
        }
    }

    private async void ShowWorkspaceClosingConfirmationWindow()
    {
        if (TopLevel.GetTopLevel(this) is not Window mainWindow)
        {
            _isClosing = false;
            return;
        }

        var confirmationWindow = new WorkspaceClosingConfirmationWindow();
        var result = await confirmationWindow.ShowDialog<WorkspaceClosingConfirmationViewModel.
            WorkspaceConfirmationResult>(mainWindow).ConfigureAwait(true);

        switch (result)
        {
            case WorkspaceClosingConfirmationViewModel.WorkspaceConfirmationResult.Cancel:
                _isClosing = false;
                break;

            case WorkspaceClosingConfirmationViewModel.WorkspaceConfirmationResult.CloseApp:
                CloseViewModel();
                CloseApp();
                break;

            // Close() re-enters OnWindowClosing while _isClosing is still true, so it passes
            // unconfirmed; the flag is reset afterwards so other windows ask again.
            case WorkspaceClosingConfirmationViewModel.WorkspaceConfirmationResult.CloseWorkspace:
                CloseViewModel();
                Close();
                _isClosing = false;
                break;

            default:
                throw new NotSupportedException("WorkspaceConfirmationResult new result was added.");
        }
    }

    private void CloseViewModel()
    {
        ViewModel?.Close();
    }

    private void SetBackground(object? _, EventArgs __)
    {
        // Looks up the brush by resource key; the signature fits an EventHandler subscription.
        Background = ColorsUtility.GetBrush("main_bg_brush");
    }

    private void UpdateRenderMode()
    {
        // Compares physical pixels: 1000 DIPs at scaling 1.5 gives 1500, and atlas use turns on
        // for every pool when that is at least RenderTuning.DirectMinWidth.
        bool isDirectRender = ClientSize.Width * RenderScaling >= RenderTuning.DirectMinWidth;
        foreach (RenderThreadPool pool in RenderThreadPools)
            pool.UseAtlas = isDirectRender;
    }

    private void OnWindowPointerCaptured(object? sender, RoutedEventArgs e)
    {
        CompositorBalancer.NotifyInput();
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Positions reported while minimized are ignored and never stored.
        if (ViewModel is null || WindowState == WindowState.Minimized)
            return;

        CompositorBalancer.NotifyRedrawMoment(this);

        // Width and Height are in DIPs; on platforms other than macOS they are scaled to pixels,
        // e.g. point (100,50), 800×600 at 1.25 gives corners (100,50), (1100,50), (1100,800),
        // (100,800), each truncated to int.
        double scaling = (ProgramCore.IsMacOS) ? 1 : RenderScaling;
        PixelPoint[] corners =
        [
            e.Point,
            new (x: e.Point.X + (int)(Width * scaling), e.Point.Y),
            new (x: e.Point.X + (int)((Width * scaling)), e.Point.Y + (int)(Height * scaling)),
            new (e.Point.X, e.Point.Y + (int)(Height * scaling))
        ];

        // The position is saved only if at least one corner lies in some screen's bounds, so a
        // window placed fully off-screen keeps the previous LastPosition.
        foreach (Screen screen in Screens.All)
            if (corners.Any(marginP => screen.Bounds.Contains(marginP)))
            {
                ViewModel.LastPosition = e.Point;
                break;
            }

        HeaderPanel?.UpdateBraroroMessageWindowPosition();
    }

    private void HandleMinimize(object? sender, EventArgs e)
    {
        // Сбрасываем активный док и фокус при сворачивании окна
        IRootDock? root = ViewModel?.Layout;
        if (root is not null)
        {
            // The dock that owns the focused dockable is deactivated before focus is cleared; an
            // empty or unfocused layout is left as is.
            if (root.FocusedDockable?.Owner is IDock activeDock)
                activeDock.IsActive = false;
            root.FocusedDockable = null;
        }
    }

    private void OnShowWindowButtonClicked(object? sender, RoutedEventArgs e)
    {
        // Pairs with the ClientSize branch of OnPropertyChanged, which adds the 20 back on the
        // next resize.
        Width -= 20;
        Topmost = ProgramCore.ConfigManager.General.DisplayOnTop;
        _sizeDecreased = true;
        ViewModel?.HeaderViewModel.OnWindowStateChanged(WindowState);
        UpdateAlertPosition();
    }

    private void UpdateAlertPosition() 
    {
        // A hidden or missing alert control is not positioned.
        if (TeamAlertControl is null || !TeamAlertControl.IsVisible)
            return;

        // Установка по горизонтали
        if (HeaderPanel is not null)
            Canvas.SetRight(TeamAlertControl, HeaderPanel.Bounds.Width);
    }

    private void OnBraroroAlertReceived(BraroroTeamAppAlert alert)
    {
        var teamAlert = TeamAlertControl;
        if (teamAlert.ViewModel is null)
            return;
        
        // Alerts sent by this client itself are ignored, as are all alerts while the control has
        // no view model.
        if(alert.Self)
            return;
        
        // The update is posted to the UI thread because it touches controls.
        Dispatcher.UIThread.Post(() =>
        {
            teamAlert.ViewModel.UpdateAlert(alert);
            teamAlert.IsVisible = true;

            UpdateAlertPosition();
        });
    }


    private void OnDockControlBackClicked(object? sender, RoutedEventArgs e)
    {
        // Acts only when the splitter itself is the source; handling the event stops it from going
        // on to parents.
        if (e.Source is not ProportionalStackPanelSplitter splitter)
        {
            return;
        }

        SplitterSync.SyncProportionAcrossTab(splitter);
        e.Handled = true;
    }

    private void OnDockControlForwardClicked(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual visual)
        {
            return;
        }

        // Accepts either the splitter or any visual inside it, found by walking up the visual
        // ancestors.
        if (visual as ProportionalStackPanelSplitter is not ProportionalStackPanelSplitter splitter)
        {
            splitter = visual.FindAncestorOfType<ProportionalStackPanelSplitter>();
            if (splitter is null)
            {
                return;
            }
        }

        SplitterSync.SaveProportionAsDefault(splitter);
        e.Handled = true;
    }

    private void OnRenderModeUpdateRequested(object? sender, EventArgs e)
    {
        // Recomputes the atlas mode on request, the same as after a resize.
        UpdateRenderMode();
    }
}
