/*
 * Builds the authorization window, applies the product icon when one is available, and binds a new
 * authorization view model.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class AuthorizationWindow : AuthorizationWindowBase
{
    public AuthorizationWindow()
    {
        InitializeComponent();
        ApplyProductIcon();
        DataContext = new AuthorizationWindowViewModel();
    }
}
