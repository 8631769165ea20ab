/*
 * Code-behind for the welcome screen; it stores the given view model before InitializeComponent
 * runs.
 */
using System.Windows.Controls;
using TradeApp.Setup.BA.ViewModels;

namespace TradeApp.Setup.BA.Views
{
    public partial class WelcomeView : UserControl
    {
        public WelcomeViewModel ViewModel { get; }

        public WelcomeView(WelcomeViewModel installViewModel)
        {
            ViewModel = installViewModel;
            InitializeComponent();
        }
    }
}
