/*
 * Shows an existing chart in a separate topmost, maximized window and hands it back when that
 * window closes. The constructor picks a monitor, moves the chart's browser control out of its
 * docked ChartWindow wrapper into this window's ChartWrapper, and sets a back-reference on the
 * chart view model. The symbol and timeframe pickers are popups that the context menu manager
 * builds from the factory methods here; their handlers are attached on creation and detached on
 * hide. Minimizing closes the window, and closing returns the browser to the owner window and
 * makes the chart active again. Key presses go to the hotkey manager.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using TradeApp.Controls;
using TradeApp.Controls.Chart;
using TradeApp.Controls.SymbolsSelector;
using TradeApp.Core;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using Screen = Avalonia.Platform.Screen;

namespace TradeApp.Windows.Chart;

public partial class ChartFullScreenWindow : Window
{
    /// <summary>
    /// Builds the window with an empty view model and no chart, so ChartViewModel stays null; the
    /// popup factories and SymbolTypeSelectorBtn_OnClick check for that and return early.
    /// </summary>
    public ChartFullScreenWindow()
    {
        InitializeComponent();
        DataContext = new ChartFullScreenViewModel();
    }

    internal ChartFullScreenWindow(ChartViewModel chart)
    {
        // Owner is set first because its DesktopScaling filters the screens below. If the chart's
        // top level is not a WindowBase, Owner is null, the scaling comparison is false for every
        // screen, and the Primary screen is used.
        Owner = GetTopLevel(chart.OwnerControl) as WindowBase;

        InitializeComponent();
        DataContext = new ChartFullScreenViewModel(chart);

        // посчитаем где (на каком мониторе) полноэкранное окно будет выглядеть лучше
        Screen[] screens = Screens.All.Where(x => x.Scaling == Owner?.DesktopScaling).ToArray();
        // Primary is the fallback and may itself be null, in which case Position and size are left
        // untouched.
        Screen? screen = Screens.Primary;
        if (screens.Length > 0)
        {
            ChartWindow? currentWindow = chart.OwnerWindow;
            if (currentWindow != null)
            {
                // The docked window's bounds are converted to a screen-pixel rectangle so they can
                // be tested against monitor bounds.
                PixelRect ownerWindowRect = new(currentWindow.PointToScreen(currentWindow.Bounds.TopLeft),
                    currentWindow.PointToScreen(currentWindow.Bounds.BottomRight));

                // мы найдём монитор, с которым пересекаемся
                screen = screens.FirstOrDefault(x => x.Bounds.Intersects(ownerWindowRect));
                // The window overlaps no monitor with matching scaling, so the first one with that
                // scaling is used.
                if (screen == null)
                {
                    // ну а если не нашли - берём первый
                    screen = screens[0];
                }
            }
        }
        // запускаем график в полноэкранном режиме
        ChartViewModel = chart;
        // OnClosed uses this back-reference to remove the window from
        // FullScreenWindowActivatedWindow.
        chart.FullScreenWindowWindow = this;
        ShowActivated = true;

        // An Avalonia control can have only one visual parent, so the browser must leave the
        // docked wrapper before it is placed here.
        chart.OwnerWindow?.ChartWrapper.Child = null;
        if (ChartWrapper.Child == null)
        {
            ChartWrapper.Child = chart.ChartBrowser;
        }

        // Manual startup location lets Position take effect, so the maximize below happens on the
        // chosen monitor.
        WindowStartupLocation = WindowStartupLocation.Manual;
        if (screen != null)
        {
            Position = screen.Bounds.Position;
            Width = screen.Bounds.Width;
            Height = screen.Bounds.Height;
        }

        WindowState = WindowState.Maximized;
        Topmost = true;
    }

    internal ChartViewModel ChartViewModel { get; private set; }

    #region Оркрытие списка символов

    internal void OpenSymbolsSelector()
    {
        // The popup is anchored 15 px right of the toolbar's left edge and 5 px below its bottom.
        // For example, a toolbar at X=0 with its bottom at Y=30 puts the popup at (15, 35).
        double left = TablesHorizontal.Bounds.BottomLeft.X + 15;
        double top = TablesHorizontal.Bounds.BottomRight.Y + 5;
        Point location = new(left, top);
        ProgramCore.ContextMenuManager.ShowContextMenu(CreateSymbolsSelectorPopup, this, location, ChartViewModel.SymbolsSelectorId);
    }

    private ContextMenuWindow? CreateSymbolsSelectorPopup(string id)
    {
        if (ChartViewModel == null)
        {
            return null;
        }

        SymbolsSelectorControl symbolsSelector = new() {DataContext = ChartViewModel.SymbolsSelectorViewModel};
        // The title filter is cleared on every build, so the selector always opens unfiltered.
        ChartViewModel.SymbolsSelectorViewModel.TitleFilter = null;
        ChartViewModel.SymbolsSelectorViewModel.UpdateOwner(symbolsSelector);

        ContextMenuWindow window = new([symbolsSelector], this, ChartViewModel, id)
        {
            HideOnDeactivating = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            AllowVerticalResizing = true,
            SizeToContent = SizeToContent.Width,
            MinHeight = 66,
            Height = ProgramCore.ConfigManager.General.SymbolsSelectorHeight
        };
        window.SetZeroPadding();

        // Handlers are attached to each new popup instance, and Popup_OnHide detaches both so
        // repeated opens don't stack subscriptions.
        window.Opened += Popup_Opened;
        window.OnHide += Popup_OnHide;
        return window;
    }

    private void Popup_OnHide(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        ContextMenuWindow? window = (ContextMenuWindow?) sender;
        window!.Opened -= Popup_Opened;
        window.OnHide -= Popup_OnHide;
        if (DataContext is ChartFullScreenViewModel context)
        {
            context.SymbolsSelectorIsOpen = false;
        }
    }

    /// <summary>
    /// Raises the open flag, then finds the SymbolsSelectorControl among the popup's children and
    /// calls its OnOpen.
    /// </summary>
    private void Popup_Opened(object? sender, EventArgs a)
    {
        if (DataContext is ChartFullScreenViewModel context)
        {
            context.SymbolsSelectorIsOpen = true;
        }
        ((SymbolsSelectorControl) ((ContextMenuWindow) sender!).ControlsPanel.Children.FirstOrDefault(item => item is SymbolsSelectorControl)!).OnOpen();
    }

    #endregion

    #region Открытие списка таймфреймов

    private ContextMenuWindow? CreateTimeFramePopup(string id)
    {
        if (ChartViewModel == null)
        {
            return null;
        }

        ChartTimeFramePopup popup = new() { DataContext = ChartViewModel };
        ContextMenuWindow window = new ([popup], this, ChartViewModel, id)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            MinWidth = 40
        };
        window.Opened += TimeFramePopup_Opened;
        window.OnHide += TimeFramePopup_OnHide;
        return window;
    }

    private void TimeFramePopup_Opened(object? sender, EventArgs a)
    {
        ((ChartTimeFramePopup)((ContextMenuWindow)sender!).ControlsPanel.Children.FirstOrDefault(item => item is ChartTimeFramePopup)!).OnPopupOpen();
    }

    private void TimeFramePopup_OnHide(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        ContextMenuWindow? window = (ContextMenuWindow?) sender;
        window!.Opened -= TimeFramePopup_Opened;
        window.OnHide -= TimeFramePopup_OnHide;
    }

    #endregion

    #region Открытие списка видов инструментов

    private void InstrumentsSelectorBtn_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        OpenSymbolsSelector();
    }

    private void TimeFrameSelectorBtn_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        // The timeframe popup starts just past the instruments button. With the toolbar at X=0 and
        // a button 100 px wide, left is 116.
        double left = TablesHorizontal.Bounds.BottomLeft.X + InstrumentsSelectorBtn.Bounds.Width + 16;
        double top = TablesHorizontal.Bounds.BottomRight.Y + 5;
        Point location = new(left, top);
        ProgramCore.ContextMenuManager.ShowContextMenu(CreateTimeFramePopup, this, location, ChartViewModel.TimeFrameSelectorId);
    }

    private void SymbolTypeSelectorBtn_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs a)
    {
        if (ChartViewModel == null)
        {
            return;
        }
        ChartViewModel.SwitchInstrumentType();
    }


    #endregion

    #region События стандартного окна

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Hotkeys are dispatched at Input priority after this call returns. They target the
        // docking manager's active window, not this window.
        Dispatcher.UIThread.Post(() =>
        {
            IWindow? window = ProgramCore.DockingManager.ActiveWindow?.ActiveWindow;
            if (window != null)
            {
                ProgramCore.HotKeysManager.Handle(window, e, false, false, false);
            }
        }, DispatcherPriority.Input);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Any pointer release while the window isn't maximized restores it to maximized.
        if (WindowState == WindowState.Maximized)
        {
            return;
        }
        WindowState = WindowState.Maximized;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Minimizing is treated as a request to leave full screen, so the window closes instead.
        if (change.Property.Name == "WindowState" && WindowState == WindowState.Minimized)
        {
            Close();
        }
        base.OnPropertyChanged(change);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The browser is detached here before it is reattached to the owner's wrapper, because of
        // the single-parent rule. If OwnerWindow is null, the browser ends up with no parent.
        ChartWrapper.Child = null;
        ChartViewModel.OwnerWindow?.ChartWrapper.Child = ChartViewModel.ChartBrowser;

        ProgramCore.DockingManager.SetActive(ChartViewModel);

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // apply some delay in order to form not force active after closing
        new System.Threading.Tasks.Task(() =>
        {
            // This runs on a thread-pool task after a 100 ms pause, so the window isn't forced
            // active while it closes.
            System.Threading.Thread.Sleep(100);
            // The entry is removed through the back-reference before that reference is cleared; in
            // the reverse order, null would be passed to Remove.
            ProgramCore.FullScreenWindowActivatedWindow.Remove(ChartViewModel.FullScreenWindowWindow);
            ChartViewModel.FullScreenWindowWindow = null;
        }).Start();
        base.OnClosed(e);
    }

    #endregion
}
