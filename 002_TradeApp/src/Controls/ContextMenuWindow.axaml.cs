/*
 * Hosts a set of controls in a pop-up window that acts as a context menu and closes itself when
 * focus moves elsewhere. The constructors put each control in the panel. Controls that own
 * submenus are registered so that only one submenu stays open at a time, and plain items hide any
 * open submenu after a 250 ms hover. Deactivation is handled per platform. macOS waits briefly and
 * then checks. Windows looks at held mouse buttons, the foreground window's process and chart
 * activation transitions, and queues re-checks tagged with a revision so that only the latest one
 * acts. When the parent visual is itself a ContextMenuWindow, the checks and the closing are
 * forwarded to that parent, so the chain closes from its root in two steps: hide first, then Close
 * 100 ms later.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.Chart;

namespace TradeApp.Controls;

internal sealed partial class ContextMenuWindow : Window
{
    /// <summary>
    /// Bubbling routed event raised by HideWindow every time the menu is hidden, before the delayed
    /// Close; handlers attach through OnHide.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> HideEvent;

    /// <summary>
    /// Windows virtual-key codes for the left, right and middle mouse buttons, polled by
    /// IsWindowsInputPressed.
    /// </summary>
    private const int VkLeftButton = 0x01;
    private const int VkRightButton = 0x02;
    private const int VkMiddleButton = 0x04;

    /// <summary>
    /// Parent link for positioning and delegation. When it is another ContextMenuWindow, focus
    /// checks and closing go to that window instead of this one.
    /// </summary>
    private readonly Visual visual;
    /// <summary>
    /// Chart document tied to this menu. When set, focus returns to it after closing, and
    /// same-process recovery requires it to still be the active document.
    /// </summary>
    private readonly WindowDocument? document;
    private readonly bool disableEscape;
    /// <summary>
    /// Identifier matched ordinally by ContextMenuVisible and reported to the manager on a
    /// press-caused close; a null id never matches.
    /// </summary>
    private readonly string? windowID;

    private bool allowVerticalResizing;
    /// <summary>
    /// Cancels the hover timer started in OnMenuItemEntered when the pointer leaves the item first.
    /// </summary>
    private CancellationTokenSource? CTS;
    /// <summary>
    /// Incremented by each QueueWindowsActivationCheck; a queued check acts only if no newer check
    /// was queued after it.
    /// </summary>
    private int checkClosingRevision;

    public bool IsClosed { get; private set; }

    /// <summary>
    ///     Returns the status of the context menu window.
    /// </summary>
    public ContextMenuStatus Status { get; private set; } = ContextMenuStatus.None;

    /// <summary>
    /// Child controls that own their own submenus, filled by the constructor and used to hide
    /// siblings, to test activity and to cascade closing.
    /// </summary>
    public List<IContextMenuRoot> MenuControls { get; } = new();

    /// <summary>
    /// Turning this on makes the window resizable and removes decorations; turning it off restores
    /// a border-only frame.
    /// </summary>
    public bool AllowVerticalResizing
    {
        get => allowVerticalResizing;
        set
        {
            if (allowVerticalResizing == value)
                return;

            allowVerticalResizing = value;
            CanResize = value;
            WindowDecorations = value ? WindowDecorations.None : WindowDecorations.BorderOnly;
        }
    }

    /// <summary>
    ///     Determines whether the context menu window should be closed when the window is deactivated.
    /// </summary>
    public bool HideOnDeactivating { get; set; } = true;

    /// <summary>
    ///     Determines whether the context menu should stay on top of all other child windows.
    ///     When <c>true</c>, the window is shown with <see cref="Window.Topmost"/> enabled.
    /// </summary>
    internal bool IsTopMost { get; set; } = true;

    internal bool IsSeparateWindow { get; set; }

    public event EventHandler<RoutedEventArgs>? OnHide
    {
        add => AddHandler(HideEvent, value);
        remove => RemoveHandler(HideEvent, value);
    }

    static ContextMenuWindow()
    {
        HideEvent = RoutedEvent.Register<ContextMenuWindow, RoutedEventArgs>(nameof(OnHide),
            RoutingStrategies.Bubble);
    }

    public ContextMenuWindow()
    {
        InitializeComponent();
        Status = ContextMenuStatus.None;
    }

    /// <summary>
    /// Because IContextMenuRoot is tested first, a control that is both a root and a
    /// ContextMenuItem is treated only as a root. Other controls are displayed without handlers.
    /// </summary>
    public ContextMenuWindow(IEnumerable<Control> controls, Visual? parentVisual, WindowDocument? document,
        string? windowID = null) : this()
    {
        foreach (var control in controls)
        {
            ControlsPanel.Children.Add(control);

            switch (control)
            {
                case IContextMenuRoot menuRoot:
                    MenuControls.Add(menuRoot);
                    menuRoot.OnMenuOpened += OnMenuOpened;
                    break;

                case ContextMenuItem menuItem:
                    menuItem.PointerEntered += OnMenuItemEntered;
                    menuItem.PointerExited += OnMenuItemExited;
                    break;
            }
        }

        // Without an explicit parent, the active docking window's main window becomes the parent
        // visual.
        visual = parentVisual ?? ProgramCore.DockingManager.ActiveWindow?.MainWindow!;
        this.windowID = windowID;
        this.document = document;
    }

    public ContextMenuWindow(IEnumerable<Control> controls, string? windowID = null)
        : this(controls, null, null, windowID)
    {
    }

    public ContextMenuWindow(IEnumerable<Control> controls, Visual parentVisual, string? windowID = null)
        : this(controls, parentVisual, null, windowID)
    {
    }

    public ContextMenuWindow(IEnumerable<Control> controls, WindowDocument document, string? windowID = null,
        bool disableEscape = false)
        : this(controls, null, document, windowID)
    {
        this.disableEscape = disableEscape;
    }

    private void OnMenuItemEntered(object? sender, PointerEventArgs args)
    {
        // If the pointer stays on the item for 250 ms, every submenu of this window is hidden on
        // the UI thread. Leaving earlier cancels the token, and the resulting
        // TaskCanceledException is swallowed.
        CTS = new CancellationTokenSource();
        var token = CTS.Token;
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, token).ConfigureAwait(false);
                Dispatcher.UIThread.Post(() =>
                {
                    foreach (var menuRoot in MenuControls)
                        menuRoot.HideContextMenu();
                });
            }
            catch (TaskCanceledException)
            {
            }
        }, token);
    }

    private void OnMenuItemExited(object? sender, PointerEventArgs args)
    {
        if (CTS is null)
            return;

        CTS.Cancel();
        CTS.Dispose();
        CTS = null;
    }

    /// <summary>
    /// Keeps at most one submenu open: when one root reports it opened, every other registered root
    /// hides its menu.
    /// </summary>
    private void OnMenuOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not IContextMenuRoot rootMenu)
            return;

        foreach (var menu in MenuControls)
        {
            if (menu != rootMenu)
                menu.HideContextMenu();
        }
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        // Nothing happens while the window is still active or when HideOnDeactivating is false.
        // Only Windows and macOS react here.
        if (IsActive || !HideOnDeactivating)
            return;

        if (OperatingSystem.IsWindows())
            OnDeactivatedWindowsAsync();
        else if (OperatingSystem.IsMacOS())
            OnDeactivatedMacOsAsync();
    }

    /// <remarks>
    /// ONLY FOR OSX.
    /// The method checks whether the context menu should be closed due to losing focus,
    /// depending on the currently active window and its visibility.
    /// </remarks>
    private async void OnDeactivatedMacOsAsync()
    {
        // The short delay lets the activation change settle before checking whether focus moved to
        // a related window.
        await Task.Delay(50).ConfigureAwait(false);
        OnLostActiveOsxPlatform();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void OnDeactivatedWindowsAsync()
    {
        // A held mouse button means a click elsewhere caused the deactivation. In that case
        // menuDeactivated is false, which later disables same-process recovery and makes the close
        // count as closed by press.
        var menuDeactivated = !IsWindowsInputPressed();

        // With no button held and another chart of this process taking activation, the check is
        // put off until the tracker's remaining transition time plus 50 ms.
        if (menuDeactivated && AreMultipleChartsActivationTransitioning())
        {
            QueueWindowsActivationCheck(
                GlobalChartsTracker.GetRemainingActivationTransitionDelay()
                + TimeSpan.FromMilliseconds(50));
            return;
        }

        Task.Run(async () =>
        {
            await Task.Delay(50).ConfigureAwait(false);
            OnLostActiveWindowsPlatform(menuDeactivated);
        });
    }

    public void OnLostActiveOsxPlatform()
    {
        // Forwarded up the chain, so only the root window decides; the root stays open if it or
        // any of its submenus is active.
        if (visual is ContextMenuWindow context)
        {
            context.OnLostActiveOsxPlatform();
            return;
        }

        if (!CheckActive())
            CloseContextMenu();
    }

    /// <remarks>
    /// ONLY FOR WINDOWS.
    /// The method checks whether the context menu should be closed due to losing focus,
    /// depending on the currently active window and its visibility.
    /// </remarks>
    /// <param name="allowSameProcessRecovery">
    /// Allows a deferred re-check instead of closing right away
    /// when the foreground window belongs to the current process.
    /// </param>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public void OnLostActiveWindowsPlatform(bool allowSameProcessRecovery = true)
    {
        if (!OperatingSystem.IsWindows())
            return;

        // Delegates to the root of a nested menu chain, keeping the same recovery flag.
        if (visual is ContextMenuWindow context)
        {
            context.OnLostActiveWindowsPlatform(allowSameProcessRecovery);
            return;
        }

        if (CheckActive())
            return;

        if (AreMultipleChartsActivationTransitioning())
        {
            // Another chart window of the current process is taking activation;
            // check again once the transition has settled.
            QueueWindowsActivationCheck(GlobalChartsTracker.GetRemainingActivationTransitionDelay() +
                                        TimeSpan.FromMilliseconds(50));
            return;
        }

        // The foreground window still belongs to this process and the owning document is still
        // active, so closing is postponed and re-checked after 100 ms.
        if (allowSameProcessRecovery && VisibleContextMenuFromSameProcess())
        {
            QueueWindowsActivationCheck(TimeSpan.FromMilliseconds(100));
            return;
        }

        if (!allowSameProcessRecovery)
        {
            // A press-caused loss of focus is reported to the manager with windowID, unless
            // closing has already begun.
            if (Status is not (ContextMenuStatus.Closing or ContextMenuStatus.Closed))
                ProgramCore.ContextMenuManager.MarkClosedByPress(windowID);
        }

        CloseContextMenu();
    }

    /// <remarks>
    /// ONLY FOR WINDOWS.
    /// The method checks whether the context menu is visible and from the current process.
    /// </remarks>
    /// <returns><c>true</c> if a visible menu from the current process is detected; otherwise, <c>false</c>.</returns>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private bool VisibleContextMenuFromSameProcess()
    {
        var foregroundHandle = GetForegroundWindow();

        // A zero handle or a window from another process rules out recovery.
        if (foregroundHandle == default || !IsCurrentProcessWindow(foregroundHandle))
        {
            return false;
        }

        // With a document attached, recovery applies only while that document remains the active
        // docking window.
        if (document is not null && ProgramCore.DockingManager.ActiveWindow?.ActiveWindow != document)
            return false;

        // An inactive parent top-level window also rules out recovery.
        var topLevel = TopLevel.GetTopLevel(visual);
        if (topLevel is WindowBase { IsActive: false })
            return false;

        return true;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void QueueWindowsActivationCheck(TimeSpan delay)
    {
        // Example: if two checks are queued quickly, they get revisions 1 and 2. When the first
        // one fires, the counter already reads 2, so only the second one acts.
        var recoveryIteration = Interlocked.Increment(ref checkClosingRevision);

        _ = Task.Run(async () =>
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay).ConfigureAwait(false);

            Dispatcher.UIThread.Post(FinishWindowsActivationRecovery);
        });

        return;

        void FinishWindowsActivationRecovery()
        {
            if (recoveryIteration != checkClosingRevision)
                return;

            // A check that fires after closing has started does nothing.
            if (IsClosed || Status is ContextMenuStatus.Closing or ContextMenuStatus.Closed)
                return;

            if (CheckActive())
                return;

            // Focus went to another process, so the menu closes. Otherwise this process still
            // holds the foreground and the menu window is activated again.
            if (!IsCurrentProcessWindow(GetForegroundWindow()))
            {
                CloseContextMenu();
                return;
            }

            // If the application is still the foreground process, we reactivate the context menu.
            Activate();
        }
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Cancels any pending hover timer so that it cannot hide submenus after the window leaves
        // the visual tree.
        if (CTS is not null)
        {
            CTS.Cancel();
            CTS.Dispose();
        }

        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// The menu counts as active when the window itself is active or any registered submenu reports
    /// itself active.
    /// </summary>
    public bool CheckActive()
    {
        if (IsActive)
            return true;
        foreach (var menu in MenuControls)
        {
            if (menu.CheckContextMenuActive())
                return true;
        }

        return false;
    }

    public void ShowWindow(PixelPoint position, Visual? visualControl = null, Window? mainWindow = null)
    {
        // A default (0,0) position means the window is shown without any placement.
        if (position == default)
        {
            ShowContextMenu(mainWindow);

            return;
        }

        if (TopLevel.GetTopLevel(this) is not WindowBase topWindow)
        {
            Position = position;
            ShowContextMenu(mainWindow);

            return;
        }

        // The screen is looked up for the requested point. If none is found, a scaling of 1 and an
        // empty working area are used.
        var screen = UserControlUtility.GetScreen(topWindow, position);
        var scaling = screen?.Scaling ?? 1;
        var screenArea = screen?.WorkingArea ?? default;

        // The window is first shown at the working-area origin. Its final placement around the
        // requested point is then computed after showing, from the scaling and the working area.
        Position = new PixelPoint(screenArea.X, screenArea.Y);
        ShowContextMenu(mainWindow);
        UserControlUtility.AdjustWindowPosition(position, scaling, screenArea, visualControl ?? visual, this);
    }

    private void ShowContextMenu(Window? owner = null)
    {
        // The owner defaults to the active docking main window. Topmost follows IsTopMost only for
        // an owned window; an unowned window keeps its current Topmost.
        owner ??= ProgramCore.DockingManager.ActiveWindow?.MainWindow;

        if (owner is not null)
        {
            Topmost = IsTopMost;
            Status = ContextMenuStatus.Open;
            Show(owner);

            return;
        }

        Status = ContextMenuStatus.Open;
        Show();
    }

    /// <remarks>
    /// Because multiple context menus can be opened for different chart windows,
    /// it is important to know whether the current context menu window is visible and still open.
    /// Therefore, the state is determined by this method, which checks the open/closed state of the current context menu window.
    /// </remarks>
    /// <returns>
    /// <c>true</c> if the context menu window is currently visible on the screen and not closed; otherwise, <c>false</c>.
    /// </returns>
    public bool ContextMenuVisible(ContextMenuWindow? menu = null)
        => ContextMenuVisible(menu?.windowID);

    /// <summary>
    /// True only when both ids are non-null and equal ordinally and this menu has not reached
    /// Closed; a menu that is Closing still counts.
    /// </summary>
    public bool ContextMenuVisible(string? menuId = null)
        => menuId is not null
           && windowID is not null
           && string.Equals(windowID, menuId, StringComparison.Ordinal)
           && Status != ContextMenuStatus.Closed;

    /// <remarks>Do not remove. Needed for Windows colored border.</remarks>
    internal void SetZeroPadding() => (Scroll.VerticalScrollBarVisibility, MainBorder.Padding) =
        (ScrollBarVisibility.Disabled, new Thickness(0, 0, 0, 0));

    public void CloseMenuWindow()
    {
        // Repeated calls return early once closing has started, so the hide/close sequence and the
        // cascade run once.
        if (Status is ContextMenuStatus.Closing or ContextMenuStatus.Closed)
            return;

        Status = ContextMenuStatus.Closing;

        // The hide is posted at once and the Close 100 ms later, both on the UI thread; Status
        // stays Closing in between.
        Task.Run(async () =>
        {
            Dispatcher.UIThread.Post(HideWindow);

            await Task.Delay(100).ConfigureAwait(false);

            Dispatcher.UIThread.Post(CloseWindow);
        });

        // Closing cascades to every registered submenu.
        foreach (var menu in MenuControls)
            menu.CloseMenuWindow();

        if (document is not null)
        {
            // Focus goes back to the chart at the highest dispatcher priority, after the current
            // work.
            Dispatcher.UIThread.Post(SetFocusOnActiveChart, DispatcherPriority.MaxValue);
        }
    }

    public void CloseContextMenu()
    {
        // A nested menu asks the root of the chain to close, which then cascades down through
        // MenuControls.
        if (visual is ContextMenuWindow context)
            context.CloseContextMenu();
        else
            CloseMenuWindow();
    }

    /// <summary>
    /// Hides the menu without closing it, for items that do not close the menu on click.
    /// </summary>
    public void HideMenu() => HideWindow();

    /// <remarks>
    /// Window closing methods.
    /// <c>HideWindow()</c> - visibility corrector.
    /// <c>CloseWindow()</c> - content closer.
    /// </remarks>
    private void HideWindow()
    {
        // Topmost is cleared before hiding. On macOS the window is really hidden; elsewhere it is
        // moved to the manager's ZeroPoint and stays shown until CloseWindow runs.
        Topmost = false;

        RaiseEvent(new RoutedEventArgs(HideEvent));

        if (ProgramCore.IsMacOS)
        {
            Hide();

            return;
        }

        Position = ContextMenuManager.ZeroPoint;
    }

    private void CloseWindow()
    {
        Close();
        // Status becomes Closed only after Close has been called.
        Status = ContextMenuStatus.Closed;
    }

    private void SetFocusOnActiveChart()
    {
        // On Windows, focus is not restored when no window is in the foreground or the foreground
        // window belongs to another process.
        if (OperatingSystem.IsWindows() &&
            (GetForegroundWindow() is var handle &&
             (handle == default || !IsCurrentProcessWindow(handle))))
        {
            return;
        }

        // The document is reactivated only if it is still the active docking window.
        if (ProgramCore.DockingManager.ActiveWindow?.ActiveWindow != document)
            return;

        ProgramCore.DockingManager.SetActive(document!);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (disableEscape)
            return;

        if (e.Key == Key.Escape)
            CloseContextMenu();
    }

    private void OnResizeBorderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!AllowVerticalResizing)
            return;

        // A left press on the resize border starts a drag from the south-west edge at the pointer
        // position; losing capture ends it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            ProgramCore.WindowResizeDragHelper.StartDrag(this, WindowEdge.SouthWest, e.GetCurrentPoint(this).Position);
    }

    private void OnResizeBorderPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        ProgramCore.WindowResizeDragHelper.StopDrag();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsCurrentProcessWindow(nint handle)
    {
        // The return value is ignored; only the owning process id is compared with this process.
        GetWindowThreadProcessId(handle, out var processId);
        return processId == Environment.ProcessId;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsWindowsInputPressed()
        => IsKeyPressed(VkLeftButton) || IsKeyPressed(VkRightButton) || IsKeyPressed(VkMiddleButton);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsKeyPressed(int virtualKey)
        => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool AreMultipleChartsActivationTransitioning()
    {
        var foregroundHandle = GetForegroundWindow();
        // True only when a foreground window exists, the tracker expects a transition and that
        // window belongs to this process.
        return foregroundHandle != default &&
               GlobalChartsTracker.IsActivationTransitionExpected() &&
               IsCurrentProcessWindow(foregroundHandle);
    }

    [LibraryImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial short GetAsyncKeyState(int virtualKey);

    [LibraryImport("user32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static partial uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Lifecycle: None at construction, Open when shown, Closing from CloseMenuWindow, Closed after
    /// the window is closed.
    /// </summary>
    public enum ContextMenuStatus
    {
        None = 0,
        Open = 1,
        Closing = 2,
        Closed = 3,
    }
}
