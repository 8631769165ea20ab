using TradeApp.ViewModels;

namespace TradeApp.Windows;

public partial class PropBraroroAuthorizationWindow : AuthorizationWindowBase
{
    public PropBraroroAuthorizationWindow()
    {
        InitializeComponent();
        ApplyProductIcon();
        // The shared login form takes this view model as its DataContext.
        DataContext = new PropBraroroAuthorizationWindowViewModel();
    }
}
