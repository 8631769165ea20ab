/*
 * Confirmation dialog shown before closing: it styles the orders and positions buttons from view
 * model flags, focuses the close-app button, closes on Escape and drags from the title panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TradeApp.ViewModels;

namespace TradeApp.Windows.MainWindow;

public partial class WindowClosingConfirmationWindow : Window
{
    public WindowClosingConfirmationWindow()
    {
        InitializeComponent();

        var viewModel = new WorkspaceClosingConfirmationViewModel(this);
        DataContext = viewModel;

        // The flags are read once here, so later view model changes do not restyle the buttons.
        if (viewModel.IsOrdersButtonEnabled)
            OrdersBtn.Classes.Add("activeAccountBtn");
        if (viewModel.IsPositionsButtonEnabled)
            PositionsBtn.Classes.Add("activeAccountBtn");

        // Focus is deferred until the button joins the visual tree.
        CloseAppButton.AttachedToVisualTree += CloseAppButtonOnAttachedToVisualTree;

        Activate();
    }

    private void CloseAppButtonOnAttachedToVisualTree(object? s, VisualTreeAttachmentEventArgs a)
    {
        CloseAppButton.Focus();
    }

    private void OnWindowKeyPressed(object? sender, KeyEventArgs a)
    {
        if (a.Key is not Key.Escape)
            return;

        a.Handled = true;
        // Close is posted so it runs after the handled key event finishes.
        Dispatcher.UIThread.Post(Close);
    }

    private void OnTitlePanelPressed(object? sender, PointerPressedEventArgs a)
    {
        BeginMoveDrag(a);
    }
}
