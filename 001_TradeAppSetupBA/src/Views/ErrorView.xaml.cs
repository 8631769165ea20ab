/*
 * Code-behind for the error screen, with one constructor for each error source.
 */
using System.Windows.Controls;
using TradeApp.Setup.BA.Common;
using TradeApp.Setup.BA.ViewModels;

namespace TradeApp.Setup.BA.Views
{
    public partial class ErrorView : UserControl
    {
        public ErrorViewModel ViewModel { get; }

        public ErrorView(ErrorViewModel viewModel, SystemCompatibilityError? compatibilityError)
        {
            ViewModel = viewModel;
            ViewModel.CompatibilityError = compatibilityError;
            InitializeComponent();
        }

        public ErrorView(ErrorViewModel viewModel, string errorMessage)
        {
            ViewModel = viewModel;
            // The shared ErrorViewModel's text is replaced before InitializeComponent builds the
            // content.
            ViewModel.SetError(errorMessage);
            InitializeComponent();
        }
    }
}
