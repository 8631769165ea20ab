using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels.Tables.Notifications;

namespace TradeApp.Windows.Tables.Notifications;

internal sealed partial class AlertsWindow : UserControl, IWindow, IDisposable
{
    public HotkeyType HotkeyType => HotkeyType.AlertsTable;

    public AlertsWindow() => InitializeComponent();

    private AlertsWindowViewModel? ViewModel
    {
        get;
        set;
    }

    internal void UpdateClearButtonVisiblity()
    {
        if (ViewModel != null)
        {
            // Layout needs 16 left margin + 3 × 120 toggles + 76 button + 16 right margin = 468,
            // so above 475 the button fits beside the tabs without overlapping them.
            var isWidthMoreMinimum = Bounds.Width > 475;
            // The clear button is hidden on the team tab whatever the width.
            var isTableSelected = !ViewModel.IsTeamTableSelected;

            ViewModel.IsClearButtonVisible = isWidthMoreMinimum && isTableSelected;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // The tables follow the window's context, as the notifications table does: the view that
        // leaves the screen loses it (its tables let go of their rows on Dispose), and the context
        // it gets back on its return links them again.
        ViewModel = DataContext as AlertsWindowViewModel;

        ActiveAlertsTable.DataContext = ViewModel?.ActiveAlertsViewModel;
        ExecutedAlertsTable.DataContext = ViewModel?.ExecutedAlertsViewModel;
        TeamAlertsTable.DataContext = ViewModel?.TeamAlertsViewModel;

        if (ViewModel != null)
        {
            // Each table gets its DataContext before InitControl. Null child view models are
            // skipped.
            ViewModel.ActiveAlertsViewModel?.InitControl(ActiveAlertsTable);
            ViewModel.ExecutedAlertsViewModel?.InitControl(ExecutedAlertsTable);
            ViewModel.TeamAlertsViewModel?.InitControl(TeamAlertsTable);
        }

        base.OnDataContextChanged(e);
    }

    public void Dispose()
    {
        // As in the other table windows: only the owner unlinks the view model, then the tables
        // let go of theirs.
        if (ViewModel != null && Equals(ViewModel.OwnerControl, this))
        {
            ViewModel.OwnerControl = null;
            ViewModel = null;
        }
        ActiveAlertsTable.Dispose();
        ExecutedAlertsTable.Dispose();
        TeamAlertsTable.Dispose();
        GC.SuppressFinalize(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Leaving the visual tree disposes this control.
        Dispose();
        base.OnDetachedFromVisualTree(e);
    }

    private void OnGotFocus(object? sender, FocusChangedEventArgs e)
    {
        ViewModel?.Activate();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateClearButtonVisiblity();
    }
}
