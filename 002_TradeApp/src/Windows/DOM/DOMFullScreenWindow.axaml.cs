/*
 * Shows a DOM view model full screen and topmost, borrowing it from a docked source window and
 * giving it back on close. The constructor picks a screen that matches the owner's scaling, saves
 * the source layout, repoints the view model's owner control to DOMControl and clears the source
 * window's DataContext. On closing, the saved layout is written back to the view model. If
 * DOMControl can return to the source window, the first close is cancelled and repeated once that
 * window shows a new frame. After close, a background task removes this window from the activated
 * full-screen list and disposes the notification manager.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.Core.UserNotifications;
using TradeApp.Controls;
using TradeApp.Controls.Render;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Windows.DOM.Elements.Clusters;
using TradeApp.Windows.DOM.Elements.Deals;
using TradeApp.Windows.DOM.Elements.General;

namespace TradeApp.Windows.DOM;

public partial class DOMFullScreenWindow : Window, INotifiable
{
    /// <summary>
    /// Stays null until OnOpened creates the manager, so reading NotificationManager before the
    /// window opens throws.
    /// </summary>
    UserNotificationsManager? notificationManager;

    public UserNotificationsManager NotificationManager
    {
        get => notificationManager
            ?? throw new InvalidOperationException(
                "NotificationManager must be initialized before use. Call OnOpened() first."
            );
        private set => notificationManager = value;
    }

    (decimal quotesAreaWidth, decimal clustersAreaWidth, decimal dealsAreaWidth)?
        oldSttings;
    /// <summary>
    /// These snapshots, together with oldSttings, are filled by SaveSourceWindowSettings and
    /// written back by RestoreSourceWindowSettings. A null snapshot means nothing was captured, and
    /// restore leaves that property untouched.
    /// </summary>
    int? clusterElementWidth;
    long? clustersAreaPosition;
    bool? isClustersAreaExpanded;
    bool? isDealsAreaExpanded;
    /// <summary>
    /// Makes the restore-and-return logic in OnClosing run only once; the repeated Close after a
    /// cancelled first close goes straight to the base handler.
    /// </summary>
    bool isClosing;
    internal DomViewModel? DOMViewModel { get; private set; }

    public DOMFullScreenWindow()
    {
        // With no source view model, DOMViewModel stays null, so restore, symbol selection and the
        // close cleanup do nothing.
        clustersAreaPosition = -1;
        InitializeComponent();
        DataContext = new DOMFullScreenViewModel();
    }

    internal DOMFullScreenWindow(DomViewModel sourceViewModel)
    {
        clustersAreaPosition = -1;
        Owner = (WindowBase?)TopLevel.GetTopLevel(sourceViewModel.OwnerControl);
        InitializeComponent();
        DOMViewModel = sourceViewModel;
        DataContext = new DOMFullScreenViewModel(DOMViewModel);

        // Hands DOMControl to the owner window's render thread; this is skipped when either the
        // owner window or its render thread is null.
        sourceViewModel.OwnerWindow?.RenderThread?.SetExclusive(DOMControl);

        if (Owner is not null)
        {
            // Only screens with the same scaling as the owner are candidates. The first one that
            // intersects the parent's screen rectangle wins, then the first candidate; with no
            // candidates the primary screen is used.
            var screens = Screens.All
                .Where(x => x.Scaling == Owner.DesktopScaling)
                .ToArray();
            var screen = Screens.Primary;

            if (screens.Length > 0 && sourceViewModel.OwnerWindow is { } parent)
            {
                // The parent's corners are converted to screen pixels so they can be compared with
                // Screen.Bounds, which is in screen coordinates.
                var lt = parent.PointToScreen(parent.Bounds.TopLeft);
                var rb = parent.PointToScreen(parent.Bounds.BottomRight);
                var parentRect = new PixelRect(
                    new PixelPoint(lt.X, lt.Y),
                    new PixelPoint(rb.X, rb.Y)
                );
                screen = screens.FirstOrDefault(x => x.Bounds.Intersects(parentRect));

                screen ??= screens[0];
            }

            if (screen is not null)
            {
                // Fills the chosen screen's bounds before the window is maximized below.
                Position = screen.Bounds.Position;
                Width = screen.Bounds.Width;
                Height = screen.Bounds.Height;
            }
        }

        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        Topmost = true;

        DOMControl.SourceDOMOwner = sourceViewModel.OwnerWindow?.Root;

        DOMControl.SourceDOMWindow = sourceViewModel.OwnerControl as DOMWindow;

        // This must run before the next lines overwrite ClustersAreaWidth with -1 and OwnerControl
        // with DOMControl; otherwise those replaced values would be saved instead.
        SaveSourceWindowSettings(sourceViewModel, DOMControl.SourceDOMWindow);

        sourceViewModel.ClustersAreaWidth = -1;
        sourceViewModel.OwnerControl = DOMControl;
        sourceViewModel.FullScreenWindowOwner = this;

        // Requires OwnerControl to have been a DOMWindow. Clearing its DataContext leaves the view
        // model bound only to DOMControl here.
        DOMControl.SourceDOMWindow!.DataContext = null;
        DOMControl.DataContext = DOMViewModel;
    }

    void SaveSourceWindowSettings(DomViewModel sourceViewModel, DOMWindow? sourceWindow)
    {
        // A positive rendered width of the source quotes area is preferred; otherwise the view
        // model's stored width is used.
        oldSttings = sourceWindow?.QuotesArea?.Width is > 0
            ? (
                sourceWindow.QuotesArea.Width,
                sourceViewModel.ClustersAreaWidth,
                sourceViewModel.DealsAreaWidth
            )
            : (
                sourceViewModel.QuotesAreaWidth,
                sourceViewModel.ClustersAreaWidth,
                sourceViewModel.DealsAreaWidth
            );

        // When the live layout can be measured, the clusters and deals widths become percentages
        // that sum to 100, replacing the stored values.
        if (TryGetFullWidthFallback(sourceWindow, out var layoutWidth))
        {
            oldSttings = (
                oldSttings.Value.quotesAreaWidth,
                layoutWidth,
                100m - layoutWidth
            );
        }

        clusterElementWidth = sourceViewModel.ClusterElementWidth;

        // The source cluster area's live position wins over the view model's stored one.
        clustersAreaPosition = sourceWindow?.ClustersArea?.Position
            ?? sourceViewModel.ClustersAreaPosition;
        isClustersAreaExpanded = sourceViewModel.IsClustersAreaExpanded;
        isDealsAreaExpanded = sourceViewModel.IsDealsAreaExpaned;
    }

    static bool TryGetFullWidthFallback(
        DOMWindow? sourceWindow,
        out decimal width
    )
    {
        // Returns false with width 0 when any area is missing, when either area is expanded, or
        // when either width is not positive. The last check also prevents division by zero.
        width = 0;

        var clusterDealsArea = sourceWindow?.ClusterDealsArea;
        var clustersArea = sourceWindow?.ClustersArea;
        var dealsArea = sourceWindow?.DealsArea;
        if (clusterDealsArea is null || clustersArea is null || dealsArea is null)
        {
            return false;
        }

        if (clustersArea.IsExpandedArea || dealsArea.IsExpandedArea)
        {
            return false;
        }

        var clusterDealsWidth = clusterDealsArea.GetFullBounds().Width;
        var clustersWidth = clustersArea.GetFullBounds().Width;
        if (clusterDealsWidth <= 0 || clustersWidth <= 0)
        {
            return false;
        }

        // Example: a combined area of 800 wide and a clusters area of 200 give 25, so the deals
        // area gets 75.
        width = (decimal)clustersWidth * 100 / (decimal)clusterDealsWidth;
        return true;
    }

    void RestoreSourceWindowSettings()
    {
        if (DOMViewModel is null)
        {
            return;
        }

        if (oldSttings is { } settings)
        {
            DOMViewModel.QuotesAreaWidth = settings.quotesAreaWidth;
            DOMViewModel.ClustersAreaWidth = settings.clustersAreaWidth;
            DOMViewModel.DealsAreaWidth = settings.dealsAreaWidth;
        }

        if (clusterElementWidth.HasValue)
        {
            DOMViewModel.ClusterElementWidth = clusterElementWidth.Value;
        }

        if (clustersAreaPosition.HasValue)
        {
            DOMViewModel.ClustersAreaPosition = clustersAreaPosition.Value;
        }

        if (isClustersAreaExpanded.HasValue)
        {
            DOMViewModel.IsClustersAreaExpanded =
                isClustersAreaExpanded.Value;
        }

        if (isDealsAreaExpanded.HasValue)
        {
            DOMViewModel.IsDealsAreaExpaned = isDealsAreaExpanded.Value;
        }
    }

    /// <summary>
    /// Forwards the button click to OpenSymbolsSelector.
    /// </summary>
    void InstrumentsSelector_Clicked(object? sender, RoutedEventArgs e)
    {
        OpenSymbolsSelector();
    }

    void SwitchInstrumentType_Clicked(object? sender, RoutedEventArgs e)
    {
        if (DOMViewModel is null)
        {
            return;
        }

        DOMViewModel.SwitchInstrumentType();
    }

    internal void OpenSymbolsSelector()
    {
        var vm = DOMViewModel;
        if (vm is null)
        {
            return;
        }

        // Anchors the selector 15 units right of the TablesHorizontal bottom-left corner and 5
        // units below its bottom edge.
        var x = TablesHorizontal.Bounds.BottomLeft.X + 15;
        var y = TablesHorizontal.Bounds.BottomRight.Y + 5;
        var point = new Point(x, y);
        // ContextMenuManager calls the local Factory with the selector id to build the popup
        // window.
        ProgramCore.ContextMenuManager.ShowContextMenu(Factory, this, point, vm.SymbolsSelectorId);
        ContextMenuWindow Factory(string id)
        {
            // If the view model is gone by the time Factory runs, no window is built.
            if (DOMViewModel is null)
            {
                return null!;
            }

            // Clears any earlier title filter each time the selector is built.
            DOMViewModel.SymbolsSelectorViewModel.TitleFilter = null;
            var control = new SymbolsSelectorControl
            {
                DataContext = DOMViewModel.SymbolsSelectorViewModel,
            };
            DOMViewModel.SymbolsSelectorViewModel.UpdateOwner(control);
            var cm = new ContextMenuWindow(
                [control],
                this,
                DOMViewModel,
                id)
            {
                HideOnDeactivating = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                AllowVerticalResizing = true,
                SizeToContent = SizeToContent.Width,
                MinHeight = 66,
                Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight,
            };
            cm.SetZeroPadding();
            // Both handlers are removed again in OnSymbolsSelectorClose.
            cm.Opened += OnSymbolsSelectorOpen;
            cm.OnHide += OnSymbolsSelectorClose;
            return cm;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Registered hot keys take priority; keys they handle never reach the base handler.
        if (HotKeysManager.OnKeyDown(e))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Any pointer release snaps a non-maximized window back to maximized.
        if (WindowState == WindowState.Maximized)
        {
            return;
        }

        WindowState = WindowState.Maximized;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Minimizing is turned into closing, which restores the source window.
        if (string.Equals(change.Property.Name, nameof(WindowState), StringComparison.Ordinal)
            && WindowState == WindowState.Minimized)
        {
            Close();
        }

        base.OnPropertyChanged(change);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!isClosing)
        {
            isClosing = true;
            // Makes the view model the active docking item, then writes the saved layout back
            // before control returns to the source.
            ProgramCore.DockingManager.SetActive(DOMViewModel);
            RestoreSourceWindowSettings();

            // Only a user-initiated close with a source window and a successful return is
            // deferred. NewFrameWaiter calls Close again after the source window renders; because
            // isClosing is set, that call falls through to base.
            if (e.CloseReason == WindowCloseReason.WindowClosing
                && DOMControl.SourceDOMWindow is { } sourceWindow
                && DOMControl.ReturnToSourceWindow())
            {
                e.Cancel = true;
                NewFrameWaiter.WhenShown(sourceWindow, () => Close());
                return;
            }
        }

        base.OnClosing(e);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // From this point on the NotificationManager getter stops throwing.
        NotificationManager = new UserNotificationsManager(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cleanup runs on a pool thread after the window has already closed.
        var t = new Task(OnClosedInternal);
        t.Start();
        base.OnClosed(e);
    }

    void OnSymbolsSelectorOpen(object? sender, EventArgs a)
    {
        // Marks the selector open, then calls OnOpen on the first SymbolsSelectorControl hosted in
        // the popup.
        if (DataContext is DOMFullScreenViewModel dataContext)
        {
            dataContext.SymbolsSelectorIsOpen = true;
        }

        (
            (ContextMenuWindow)sender!
        ).ControlsPanel.Children
        .OfType<SymbolsSelectorControl>()
        .FirstOrDefault()!
        .OnOpen();
    }

    void OnSymbolsSelectorClose(
        object? sender,
        RoutedEventArgs a
    )
    {
        var cm = (ContextMenuWindow)sender!;
        // Detaches the handlers attached in Factory.
        cm.Opened -= OnSymbolsSelectorOpen;
        cm.OnHide -= OnSymbolsSelectorClose;

        if (DataContext is DOMFullScreenViewModel dataContext)
        {
            dataContext.SymbolsSelectorIsOpen = false;
        }
    }

    void OnClosedInternal()
    {
        Thread.Sleep(100);
        if (DOMViewModel is not null)
        {
            // FullScreenWindowOwner still refers to this window here, so it is removed from the
            // list before the field is cleared below.
            ProgramCore.FullScreenWindowActivatedWindow.Remove(
                DOMViewModel.FullScreenWindowOwner!
            );
        }

        NotificationManager.Dispose();
        if (DOMViewModel is not null)
        {
            DOMViewModel.FullScreenWindowOwner = null;
        }
    }
}
