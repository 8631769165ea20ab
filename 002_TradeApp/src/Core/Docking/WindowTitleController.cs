/*
 * Keeps a window title in sync with its active tab or child document. On Windows and macOS with
 * more than one monitor, it also prefixes the number of the monitor the window sits on. Docking,
 * screen, position, scaling and property events all go through ScheduleUpdate, which folds a burst
 * of events into one posted Update on the UI thread. Update moves its subscriptions to the current
 * view model and observed dockable, then writes the result either to the main window's view model
 * or to another window's own Title. WindowTitleFormatter builds the text and ranks native monitor
 * numbers into display numbers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Dock.Model.Core;
using Dock.Model.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Core.Utils.Native.Win;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;

namespace TradeApp.Core.Docking;

/// <summary>
/// Обновляет заголовок окна из активной вкладки и информации о мониторах.
/// </summary>
internal sealed class WindowTitleController : IDisposable
{
    private readonly Window window;
    private readonly DockingManager? docking;
    /// <summary>
    /// Last title set by anyone other than this controller. Non-main windows use it as the source
    /// text, and Dispose puts it back.
    /// </summary>
    private string? originalTitle;
    /// <summary>
    /// True while the controller writes Title itself, so OnWindowPropertyChanged does not take that
    /// write as a new original title.
    /// </summary>
    private bool ignoreTitleChange;
    /// <summary>
    /// Rebuilt only while monitorsDirty is set; the flag starts true, so the first Update fills the
    /// cache.
    /// </summary>
    private WindowTitleMonitor[] monitors = [];

    private MainWindowViewModel? viewModel;
    private IDockable? observedDockable;
    private INotifyPropertyChanged? observedSource;
    private bool monitorsDirty = true;
    private bool disposed;
    /// <summary>
    /// True while a RunScheduledUpdate is queued; further events add nothing until it runs.
    /// </summary>
    private bool updatePosted;

    /// <summary>
    /// Runs one Update synchronously so the title is right before any event fires. When docking is
    /// null, only window and screen events trigger updates.
    /// </summary>
    internal WindowTitleController(Window window, DockingManager? docking = null)
    {
        this.window = window;
        this.docking = docking;
        originalTitle = window.Title;

        if (this.docking is not null)
        {
            this.docking.ActiveTabChanged += OnActiveTabChanged;
            this.docking.ActiveWindowChanged += OnActiveWindowChanged;
        }

        window.Closed += OnClosed;
        window.Screens.Changed += OnMonitorsChanged;
        window.PositionChanged += OnTopLevelChanged;
        window.ScalingChanged += OnTopLevelChanged;
        window.PropertyChanged += OnWindowPropertyChanged;

        Update();
    }

    /// <summary>
    /// Also unhooks the view model and dockable handlers that Update added. Non-main windows get
    /// their last external title back; the view model's title is left as it is.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        if (docking is not null)
        {
            docking.ActiveTabChanged -= OnActiveTabChanged;
            docking.ActiveWindowChanged -= OnActiveWindowChanged;
        }

        window.Closed -= OnClosed;
        window.Screens.Changed -= OnMonitorsChanged;
        window.PositionChanged -= OnTopLevelChanged;
        window.ScalingChanged -= OnTopLevelChanged;
        window.PropertyChanged -= OnWindowPropertyChanged;

        if (viewModel is not null) ((INotifyPropertyChanged)viewModel).PropertyChanged -= OnViewModelPropertyChanged;
        if (observedSource is not null) observedSource.PropertyChanged -= OnSourcePropertyChanged;

        if (window is not MainWindow)
        {
            window.SetCurrentValue(Window.TitleProperty, originalTitle ?? string.Empty);
        }
    }

    private void OnClosed(object? sender, EventArgs e) => Dispose();

    private void OnActiveTabChanged(object? sender, ActiveTabChangedEventArgs e)
    {
        // For a window that is not a MainWindow the right side is null, so only events whose
        // ParentWindow is null pass.
        if (ReferenceEquals(e.ParentWindow, (window as MainWindow)?.ViewModel))
            ScheduleUpdate();
    }

    private void OnActiveWindowChanged(object? sender, ActiveWindowChangedEventArgs e)
    {
        if (ReferenceEquals(e.ParentWindow, (window as MainWindow)?.ViewModel))
            ScheduleUpdate();
    }

    private void OnMonitorsChanged(object? sender, EventArgs e)
    {
        monitorsDirty = true;
        ScheduleUpdate();
    }

    private void OnTopLevelChanged(object? sender, EventArgs e) => ScheduleUpdate();

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (window is not MainWindow)
        {
            if (e.Property == Window.TitleProperty && !ignoreTitleChange)
            {
                originalTitle = window.Title;
                ScheduleUpdate();
            }
        }

        // A new view model, a resize or a state change can replace the layout or move the window
        // to another monitor.
        if (e.Property == TradeAppBaseHostWindow<MainWindowViewModel>.ViewModelProperty ||
            e.Property == TopLevel.ClientSizeProperty ||
            e.Property == Window.WindowStateProperty)
        {
            ScheduleUpdate();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty property name means any property may have changed, so it is treated like a
        // Layout change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(MainWindowViewModel.Layout))
            ScheduleUpdate();
    }

    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName == nameof(IDockable.Title) ||
            e.PropertyName == nameof(IDockTabProvider.TabTitle))
            ScheduleUpdate();
    }

    private void ScheduleUpdate()
    {
        // Calls from other threads re-post themselves, so updatePosted and the subscriptions are
        // only touched on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ScheduleUpdate);
            return;
        }

        if (disposed || updatePosted) return;
        updatePosted = true;
        Dispatcher.UIThread.Post(RunScheduledUpdate);
    }

    private void Update()
    {
        var mainWindow = window as MainWindow;
        var vm = mainWindow?.ViewModel;

        if (!ReferenceEquals(viewModel, vm))
        {
            if (viewModel is not null) ((INotifyPropertyChanged)viewModel).PropertyChanged -= OnViewModelPropertyChanged;
            viewModel = vm;
            if (viewModel is not null) ((INotifyPropertyChanged)viewModel).PropertyChanged += OnViewModelPropertyChanged;
        }

        // The title source is chosen in this order: the window document registered for this view
        // model, but only when its owner is the active tab; otherwise the active window document
        // inside that tab; otherwise the tab itself.
        var documentTab = DockFactory.FindActiveDockable<ITabDocument>(vm?.Layout);
        WindowDocument? windowDocument = null;
        if (vm is not null && docking is not null)
        {
            docking.GetFactory().ActiveDocuments.TryGetValue(vm, out windowDocument);
            // Документ закреплен за владельцем: это не даёт показать во вкладке
            // чужое активное дочернее окно после снимка состояния или перехода.
            if (DockFactory.FindOwner<ITabDocument>(windowDocument) != documentTab)
                windowDocument = null;
        }

        IDockable? dockable = windowDocument;
        dockable ??= DockFactory.FindActiveDockable<WindowDocument>(documentTab);
        dockable ??= documentTab;

        // Subscriptions follow the chosen dockable, so a later rename triggers a refresh.
        if (!ReferenceEquals(observedDockable, dockable))
        {
            if (observedSource is not null) observedSource.PropertyChanged -= OnSourcePropertyChanged;
            observedDockable = dockable;
            observedSource = dockable as INotifyPropertyChanged;
            if (observedSource is not null) observedSource.PropertyChanged += OnSourcePropertyChanged;
        }

        // Main windows use TabTitle when the dockable provides it and its Title otherwise; other
        // windows use their saved original title.
        string? source = mainWindow is null
            ? originalTitle
            : dockable is IDockTabProvider provider
                ? provider.TabTitle
                : dockable?.Title;
        string title = source?.Trim() ?? string.Empty;

        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            if (monitorsDirty)
            {
                // На macOS основной экран ставится первым.
                IEnumerable<Screen> screens = window.Screens.All;
                // OrderByDescending is stable, so the primary screen moves to the front and the
                // others keep their order before index+1 numbering. On Windows, numbers come from
                // the native monitor query instead.
                if (OperatingSystem.IsMacOS())
                    screens = screens.OrderByDescending(screen => screen.IsPrimary);

                monitors = screens.Select((screen, index) => new WindowTitleMonitor(
                    screen.Bounds,
                    OperatingSystem.IsWindows()
                        ? WinMonitorInfo.GetMonitorNumber(screen)
                        : index + 1)).ToArray();
                monitorsDirty = false;
            }

            // Falls back to finding the screen from the window position when Avalonia cannot map
            // the window to a screen.
            Screen? currentScreen = window.Screens.ScreenFromWindow(window)
                ?? UserControlUtility.GetScreen(window, window.Position);

            int monitorIndex = -1;
            // Screens are matched to the cache by bounds. No match or no screen leaves -1, and
            // Format then returns the bare title.
            for (int i = 0; i < monitors.Length; i++)
            {
                if (currentScreen is not null && monitors[i].Bounds == currentScreen.Bounds)
                {
                    monitorIndex = i;
                    break;
                }
            }

            title = WindowTitleFormatter.Format(monitors, monitorIndex, source);
        }

        // A main window without a view model gets no title write.
        if (vm is not null)
        {
            vm.Title = title;
            return;
        }

        // У обычного окна заголовком является само окно: собственное изменение
        // заголовка не должно считаться новым исходным заголовком.
        if (mainWindow is null)
        {
            ignoreTitleChange = true;
            try { window.SetCurrentValue(Window.TitleProperty, title); }
            finally { ignoreTitleChange = false; }
        }
    }

    private void RunScheduledUpdate()
    {
        // The flag is cleared before Update, so an event raised during the update schedules a new
        // pass instead of being dropped.
        updatePosted = false;
        if (!disposed) Update();
    }
}

/// <summary>
/// Формирует заголовок вкладки для нумерованного монитора.
/// </summary>
internal static class WindowTitleFormatter
{
    /// <summary>
    /// Ranks a monitor's number among the positively numbered monitors, so gaps vanish. With
    /// numbers 2, 5 and 3, the monitor numbered 5 gets 3, because 2 and 3 are smaller. Equal
    /// numbers share a rank, and a non-positive number gives 0. The index must be in range; Format
    /// checks it first.
    /// </summary>
    internal static int GetMonitorNumber(IReadOnlyList<WindowTitleMonitor> monitors, int monitorIndex)
    {
        int monitorNumber = monitors[monitorIndex].Number;
        if (monitorNumber <= 0) return 0;

        int displayNumber = 1;
        for (int i = 0; i < monitors.Count; i++)
        {
            if (monitors[i].Number > 0 && monitors[i].Number < monitorNumber)
                displayNumber++;
        }

        return displayNumber;
    }

    /// <summary>
    /// Returns the trimmed title alone when there is at most one monitor, the index is out of range
    /// or the rank is 0. Otherwise it returns "Монитор N", followed by an em dash and the title
    /// when the title is not empty, e.g. "Монитор 2 — Chart".
    /// </summary>
    internal static string Format(
        IReadOnlyList<WindowTitleMonitor> monitors,
        int monitorIndex,
        string? tabTitle)
    {
        tabTitle = tabTitle?.Trim() ?? string.Empty;

        if (monitors.Count <= 1 || monitorIndex < 0 || monitorIndex >= monitors.Count)
            return tabTitle;

        int number = GetMonitorNumber(monitors, monitorIndex);
        if (number <= 0) return tabTitle;

        string monitor = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Монитор {number}");

        return tabTitle.Length == 0 ? monitor : monitor + " — " + tabTitle;
    }
}
