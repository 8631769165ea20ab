/*
 * Opens or closes a filters popup for the equity table header. Each click closes an open popup or
 * builds one around a connections control sharing this panel's data context, and the view model's
 * visibility flag tracks whether the popup is open.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using static TradeApp.Core.ProgramCore;
using TradeApp.ViewModels.Tables.TradingTables;
using Avalonia;

namespace TradeApp.Controls.Tables.TradingTables.Equity;

public partial class EquityHeaderPanel : UserControl
{
    /// <summary>
    /// Non-null only while the popup is open, so a second click closes it instead of opening
    /// another.
    /// </summary>
    private ContextMenuWindow? FiltersMenu;

    public EquityHeaderPanel()
    {
        InitializeComponent();
    }

    private EquityTableViewModel? ViewModel { get; set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Any other data context type leaves this null, and the flag updates are skipped.
        ViewModel = DataContext as EquityTableViewModel;
        base.OnDataContextChanged(e);
    }

    private void FiltersBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        // Captured so the Closed handler clears the flag on the view model current at open time.
        var viewModel = ViewModel;

        if (FiltersMenu != null)
        {
            FiltersMenu.Close();
            return;
        }

        if (viewModel != null)
            viewModel.IsFiltersMenuVisible = true;

        EquityUserConnectionsControl control = new()
        {
            DataContext = DataContext // Передаем ViewModel дальше
        };

        FiltersMenu = new ContextMenuWindow([control])
        {
            WindowStartupLocation = WindowStartupLocation.Manual
        };

        FiltersMenu.Closed += (_, _) =>
        {
            if (viewModel != null)
                viewModel.IsFiltersMenuVisible = false;

            FiltersMenu = null;
        };

        if (Parent is Avalonia.Visual p)
        {
            TradeApp.Core.ProgramCore.ContextMenuManager.ShowContextMenu(FiltersMenu, this, FiltersBtn.Bounds.TopLeft);

            p.PointToScreen(new Avalonia.Point(FiltersBtn.Bounds.X - FiltersMenu.Bounds.Width / 2 + FiltersBtn.Bounds.Width / 2,
                Bounds.Y + Bounds.Height));
            // Puts the popup five units below the button's bottom-left corner, in screen
            // coordinates.
            FiltersMenu.Position = this.PointToScreen(new Avalonia.Point(FiltersBtn.Bounds.Left, FiltersBtn.Bounds.Bottom + 5));
        }
    }
}
