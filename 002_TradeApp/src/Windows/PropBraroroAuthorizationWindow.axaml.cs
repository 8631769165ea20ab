/*
 * Builds a PropBraroro login window whose view model wraps an authorizer layered over a login
 * service and a TCP transport.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Login;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class PropBraroroAuthorizationWindow : AuthorizationWindowBase
{
    /// <summary>
    /// The default chain gives the TCP transport a 30-second span.
    /// </summary>
    public PropBraroroAuthorizationWindow()
        : this(new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport(TimeSpan.FromSeconds(30)))))
    {
    }

    /// <summary>
    /// Lets code in this assembly supply any IPropBraroroAuthorizer instead.
    /// </summary>
    internal PropBraroroAuthorizationWindow(IPropBraroroAuthorizer authorizer)
    {
        InitializeComponent();
        ApplyProductIcon();
        DataContext = new PropBraroroAuthorizationWindowViewModel(authorizer);
    }
}
