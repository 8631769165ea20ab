/*
 * Backs the full-screen chart window with the chart view model being shown, a header panel, and a
 * flag for whether the symbol selector is open that notifies bindings only when it changes.
 */
using TradeApp.Models;
using TradeApp.ViewModels.Controls;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;

namespace TradeApp.ViewModels
{
    internal sealed class VChartFullScreenViewModel : ViewModelBase
    {
        #region Constructor, destructor

        /// <summary>
        /// ChartModel is left unset by this constructor.
        /// </summary>
        public VChartFullScreenViewModel()
        {
            HeaderViewModel = new HeaderPanelViewModel(true, false, false);
        }

        public VChartFullScreenViewModel(ChartViewModelNew chart)
        {
            ChartModel = chart;
            HeaderViewModel = new HeaderPanelViewModel(true, false, false);
        }

        #endregion //Constructor, destructor

        #region Properties


        internal HeaderPanelViewModel HeaderViewModel { get; private set; }
        internal ChartViewModelNew ChartModel { get; private set; }
        internal bool SymbolsSelectorIsOpen
        {
            get => _symbolsSelectorIsOpen;
            set
            {
                // Same-value assignments return early, so no change notification is raised.
                if (_symbolsSelectorIsOpen == value)
                {
                    return;
                }

                _symbolsSelectorIsOpen = value;
                RaisePropertyChanged();
            }
        }

        #endregion //Properties

        private bool _symbolsSelectorIsOpen;
    }
}
