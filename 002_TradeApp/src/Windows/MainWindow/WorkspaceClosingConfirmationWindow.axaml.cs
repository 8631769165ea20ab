/*
 * Shows a window whose view model receives the window itself, highlights the orders and positions
 * buttons from that model's flags, closes on Escape, and can be dragged by pressing on a grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TradeApp.Core.Localization;
using TradeApp.ViewModels;

namespace TradeApp.Windows.MainWindow;

public partial class WorkspaceClosingConfirmationWindow : Window
{
    public WorkspaceClosingConfirmationWindow()
    {
        InitializeComponent();

        var vm = new WorkspaceClosingConfirmationViewModel(this);
        DataContext = vm;

        // The flags are read only here, so later changes in the view model do not add or remove
        // the class.
        if (vm.IsOrdersButtonEnabled) OrdersBtn.Classes.Add("activeAccountBtn");
        if (vm.IsPositionsButtonEnabled) PositionsBtn.Classes.Add("activeAccountBtn");

        Activate();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Posting queues the close on the UI thread to run after the current key event
            // finishes, not inside the handler.
            Dispatcher.UIThread.Post(Close);
        }
    }

    private void Grid_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
