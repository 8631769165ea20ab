/*
 * Code-behind for the result screen; after InitializeComponent it calls CheckLaunchUnistall on its
 * view model.
 */
using System.Windows.Controls;
using TradeApp.Setup.BA.ViewModels;

namespace TradeApp.Setup.BA.Views
{
    public partial class ResultView : UserControl
    {
        public ResultViewModel ViewModel { get; }

        public ResultView(ResultViewModel resultViewModel)
        {
            ViewModel = resultViewModel;
            InitializeComponent();
            ViewModel.CheckLaunchUnistall();
        }



    }
}
