/*
 * Code-behind for the installation screen; it stores the given view model before
 * InitializeComponent runs.
 */
using System.Windows.Controls;
using TradeApp.Setup.BA.ViewModels;

namespace TradeApp.Setup.BA.Views
{
    public partial class InstallationView : UserControl
    {
        public InstallationViewModel ViewModel { get; }

        public InstallationView(InstallationViewModel progressViewModel)
        {
            ViewModel = progressViewModel;
            InitializeComponent();
        }
    }
}
