/*
 * Shows a chart maximized and topmost on a screen chosen from the owner's display scaling, and
 * takes over the source chart view model's owner control and render-thread exclusivity. The
 * constructor saves the last visible time so RevertSettings can restore it, and points the view
 * model's OwnerControl and FullScreenWindowOwner at this window. Toolbar clicks open symbol and
 * time-frame popups through the context menu manager; each popup's Opened and OnHide handlers
 * unsubscribe themselves on hide. Key events are re-posted to the hotkey manager, minimizing
 * closes the window, and the first user close tries to hand the chart back to its source window
 * before closing for real.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using JetBrains.Annotations;
using TradeApp.Controls;
using TradeApp.Controls.Chart;
using TradeApp.Controls.Render;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew;

public partial class VChartFullScreenWindow : Window {
    /// <summary>
    /// Snapshot of LastVisibleTime taken in the constructor; RevertSettings writes it back.
    /// </summary>
    private long _backedUpTime;
    /// <summary>
    /// Set on the first OnClosing pass so the hand-back to the source window runs once; the
    /// deferred Close later goes straight to base.OnClosing.
    /// </summary>
    private bool _closeConfirmed;

    /// <summary>
    /// Stays null with the parameterless constructor, in which case every method that checks it
    /// returns without acting.
    /// </summary>
    internal ChartViewModelNew? ChartViewModel { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="VChartFullScreenWindow"/> class.
    /// </summary>
    public VChartFullScreenWindow() {
        InitializeComponent();
        // Builds a view model without a chart, leaving ChartViewModel null.
        DataContext = new VChartFullScreenViewModel();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VChartFullScreenWindow"/> class.
    /// </summary>
    internal VChartFullScreenWindow([NotNull] ChartViewModelNew sourceViewModel) {
        // Owner is taken from the source view model's control here, before it is replaced with
        // ChartControl further down.
        Owner = (WindowBase?)TopLevel.GetTopLevel(sourceViewModel.OwnerControl);
        InitializeComponent();
        ChartViewModel = sourceViewModel;
        _backedUpTime = ChartViewModel.LastVisibleTime;
        DataContext = new VChartFullScreenViewModel(ChartViewModel);
        // Gives ChartControl exclusive use of the owner window's render thread; skipped when there
        // is no owner window or render thread.
        sourceViewModel.OwnerWindow?.RenderThread?.SetExclusive(ChartControl);
        ChartControl.DataContext = ChartViewModel;
        ChartControl.SourceChartWindow = sourceViewModel.OwnerControl as ChartWindowNew;

        if (Owner is not null) {
            // Only screens with the same DesktopScaling as Owner are candidates. Among them the
            // first one overlapping the owner window wins, else the first candidate; with no
            // candidates the primary screen is used. Example: two screens at scaling 1.5 with the
            // owner window on the second one gives the second screen.
            var targets = Screens.All.Where(a => a.Scaling == Owner.DesktopScaling).ToArray();
            var screen = Screens.Primary;

            if (targets.Length > 0) {
                var ownerWindow = sourceViewModel.OwnerWindow;
                if (ownerWindow is not null) {
                    var topLeft = ownerWindow.PointToScreen(ownerWindow.Bounds.TopLeft);
                    var bottomRight = ownerWindow.PointToScreen(ownerWindow.Bounds.BottomRight);
                    var windowBounds = new PixelRect(topLeft, bottomRight);
                    // FirstOrDefault yields null when nothing overlaps, and the next line falls
                    // back to targets[0].
                    screen = targets.FirstOrDefault(x => x.Bounds.Intersects(windowBounds));
                }
                screen ??= targets[0];
            }

            // screen can still be null when there are no candidates and no primary screen, and
            // then size and position are left unchanged.
            if (screen != null) {
                Position = screen.Bounds.Position;
                Width    = screen.Bounds.Width;
                Height   = screen.Bounds.Height;
            }
        }

        // From here on OwnerControl is the full-screen chart; the original window stays reachable
        // through SourceChartWindow.
        sourceViewModel.OwnerControl        = ChartControl;
        sourceViewModel.FullScreenWindowOwner = this;
        ShowActivated                         = true;
        WindowStartupLocation                 = WindowStartupLocation.Manual;
        WindowState                           = WindowState.Maximized;
        Topmost                               = true;
    }


    internal void OpenSymbolsSelector() {
        if (ChartViewModel is null) {
            return;
        }

        // Anchors the popup 15 px right of the horizontal toolbar's left edge and 5 px below its
        // bottom.
        var newPoint = new Point(TablesHorizontal.Bounds.BottomLeft.X + 15, TablesHorizontal.Bounds.BottomRight.Y + 5);
        ProgramCore.ContextMenuManager.ShowContextMenu(CreateSymbolsSelectorWindow, this, newPoint,
            ChartViewModel.SymbolsSelectorId);
    }

    private ContextMenuWindow? CreateSymbolsSelectorWindow(string id) {
        if (ChartViewModel == null) {
            return null;
        }

        var symbolsSelector =
            new SymbolsSelectorControl { DataContext = ChartViewModel.SymbolsSelectorViewModel };
        // Clears the title filter and binds the shared selector view model to the new control each
        // time a selector window is created.
        ChartViewModel.SymbolsSelectorViewModel.TitleFilter = null;
        ChartViewModel.SymbolsSelectorViewModel.UpdateOwner(symbolsSelector);
        var window = new ContextMenuWindow(new[] { symbolsSelector }, this, ChartViewModel, id) {
            WindowStartupLocation       = WindowStartupLocation.Manual,
            AllowVerticalResizing       = true,
            SizeToContent               = SizeToContent.Width,
            MinHeight                   = 66,
            Height                      = ProgramCore.ConfigManager.General.SymbolsSelectorHeight
        };
        window.SetZeroPadding();
        // Both handlers are removed in SymbolsSelectorHideHandler, so a hidden window no longer
        // calls back into this one.
        window.Opened += SymbolsSelectorWindowOnOpened;
        window.OnHide += SymbolsSelectorHideHandler;
        return window;
    }


    /// <summary>
    /// Opens the symbols selector popup.
    /// </summary>
    private void TimeFramesShowButtonOnClick(object? sender, RoutedEventArgs e) { OpenSymbolsSelector(); }

    private ContextMenuWindow? CreateTimeFramesWindow(string id) {
        if (ChartViewModel == null) {
            return null;
        }

        var control = new ChartTimeFramePopup { DataContext = ChartViewModel };
        var window = new ContextMenuWindow(new[] { control }, this, ChartViewModel, id) {
            WindowStartupLocation = WindowStartupLocation.Manual,
            MinWidth              = 40
        };
        window.Opened += TimeFrameWindowOnOpen;
        window.OnHide += TimeFrameWindowHide;
        return window;
    }

    private void PopupButtonOnClick(object? sender, RoutedEventArgs e) {
        if (ChartViewModel == null) {
            return;
        }

        var min = TablesHorizontal.Bounds.BottomLeft;
        // Places the time-frame popup right of the instruments button: toolbar left + button width
        // + 16, toolbar bottom + 5. Example: left 0, bottom 30, button width 120 gives (136, 35).
        var newPoint = new Point(min.X + InstrumentsSelectorBtn.Bounds.Width + 16, min.Y + 5);
        ProgramCore.ContextMenuManager.ShowContextMenu(CreateTimeFramesWindow, this, newPoint,
            ChartViewModel.TimeFrameSelectorId);
    }

    private void TimeFrameSwitchInstrumentTypeBtnOnClick(object? sender, RoutedEventArgs e) {
        if (ChartViewModel == null) {
            return;
        }

        ChartViewModel.SwitchInstrumentType();
    }

    internal void RevertSettings() {
        if (ChartViewModel is null) {
            return;
        }
        // Restores the time captured when the window was constructed.
        ChartViewModel.LastVisibleTime = _backedUpTime;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // The hotkey is handled later at Input priority and is routed to the docking manager's
        // active window rather than to this one; nothing happens when there is no active window.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                                                        var activeWindow = ProgramCore.DockingManager.ActiveWindow?.ActiveWindow;
                                                        if (activeWindow is not null) {
                                                            ProgramCore.HotKeysManager.Handle(activeWindow, e, false, false, false);
                                                        }
                                                    }, Avalonia.Threading.DispatcherPriority.Input);
    }

    protected override void OnKeyUp(KeyEventArgs e) {
        base.OnKeyUp(e);
        // Posted at the same priority as key-down, so a release is handled after presses queued
        // earlier.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => HotKeysManager.OnKeyUp(e), Avalonia.Threading.DispatcherPriority.Input);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        // Any pointer release re-maximizes a window that is no longer maximized.
        if (WindowState == WindowState.Maximized) {
            return;
        }
        WindowState = WindowState.Maximized;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        // Minimizing is turned into closing; the check runs before the base handler sees the
        // change.
        if (string.Equals(change.Property.Name, nameof(WindowState)) &&
            WindowState == WindowState.Minimized) {
            Close();
        }

        base.OnPropertyChanged(change);
    }

    protected override void OnClosing(WindowClosingEventArgs e) {
        // On the first pass the chart is activated in the docking manager. For a user close, if
        // the chart can return to its source window, the close is cancelled and Close runs again
        // once that window has shown a frame. Other close reasons, or a failed return, close at
        // once.
        if (!_closeConfirmed) {
            _closeConfirmed = true;
            ProgramCore.DockingManager.SetActive(ChartViewModel);

            if (e.CloseReason == WindowCloseReason.WindowClosing) {
                var returnTo = ChartControl.SourceChartWindow;
                if (returnTo is not null && ChartControl.ReturnToSourceWindow()) {
                    e.Cancel = true;
                    NewFrameWaiter.WhenShown(returnTo, Close);
                    return;
                }
            }
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e) {
        if (ChartViewModel is not null) {
            // After a 100 ms wait on a background task, the window is removed from the activated
            // full-screen list and the view model's owner reference is cleared.
            new Task(() => {
                         Thread.Sleep(100);
                         ProgramCore.FullScreenWindowActivatedWindow.Remove(ChartViewModel.FullScreenWindowOwner!);
                         ChartViewModel.FullScreenWindowOwner = null;
                     }).Start();
        }
        base.OnClosed(e);
    }

    private void SymbolsSelectorWindowOnOpened(object? sender, EventArgs e) {
        // The cast below assumes the SymbolsSelectorControl added by CreateSymbolsSelectorWindow
        // is in ControlsPanel.
        if (DataContext is VChartFullScreenViewModel viewModel) {
            viewModel.SymbolsSelectorIsOpen = true;
        }
        (((ContextMenuWindow) sender!).ControlsPanel.Children.FirstOrDefault(item => item is SymbolsSelectorControl) as SymbolsSelectorControl)!.OnOpen();
    }

    private void SymbolsSelectorHideHandler(object? sender, RoutedEventArgs e) {
        var window = (ContextMenuWindow)sender!;
        // Unsubscribes so the window created for this opening holds no handlers of this window
        // after it hides.
        window.Opened -= SymbolsSelectorWindowOnOpened;
        window.OnHide -= SymbolsSelectorHideHandler;
        if (DataContext is VChartFullScreenViewModel viewModel) {
            viewModel.SymbolsSelectorIsOpen = false;
        }
    }

    /// <summary>
    /// Calls OnPopupOpen on the ChartTimeFramePopup added in CreateTimeFramesWindow.
    /// </summary>
    private void TimeFrameWindowOnOpen(object? sender, EventArgs e) =>
        (((ContextMenuWindow) sender!).ControlsPanel.Children.FirstOrDefault(item => item is ChartTimeFramePopup) as ChartTimeFramePopup)!.OnPopupOpen();

    private void TimeFrameWindowHide(object? sender, RoutedEventArgs e) {
        var window = (ContextMenuWindow)sender!;
        // Mirrors the symbols selector cleanup, with no open flag to reset.
        window.Opened -= TimeFrameWindowOnOpen;
        window.OnHide -= TimeFrameWindowHide;
    }
}
