/*
 * Code-behind for the Prop login window: after loading its markup it builds its own view model
 * over an authorizer, login service and TCP transport.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Media;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class PropAuthorizationWindow : AuthorizationWindowBase
{
    public PropAuthorizationWindow()
    {
        InitializeComponent();
        // The transport gets a thirty-second TimeSpan; the whole chain is created anew for each
        // window.
        DataContext = new PropAuthorizationWindowViewModel(new PropAuthorizer(new PropLoginService(new PropLoginTcpTransport(TimeSpan.FromSeconds(30)))));
    }
}
