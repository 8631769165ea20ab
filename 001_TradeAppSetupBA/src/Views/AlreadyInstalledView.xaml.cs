/*
 * Code-behind for the already-installed screen. It keeps its view model and calls
 * CheckLaunchUnistall each time an instance is built, after InitializeComponent.
 */
using System.Windows.Controls;
using TradeApp.Setup.BA.ViewModels;

namespace TradeApp.Setup.BA.Views
{
    public partial class AlreadyInstalledView : UserControl
    {
        public AlreadyInstalledViewModel ViewModel { get; }

        public AlreadyInstalledView(AlreadyInstalledViewModel maintenanceWelcomeViewModel)
        {
            ViewModel = maintenanceWelcomeViewModel;
            InitializeComponent();

            ViewModel.CheckLaunchUnistall();
        }

    }
}
