using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;

namespace TradeApp.ViewModels.Tables.TradingTables
{
    /// <summary>
    /// ViewModel для панели заголовка таблицы финансовых результатов
    /// </summary>
    sealed class FinResultsHeaderPanelViewModel : ViewModelBase
    {
        private readonly FinResultsTableViewModel _tableViewModel;

        /// <summary>
        /// Тип фильтра по дате (прокси к FinResultsTableViewModel)
        /// </summary>
        public DateFilterType DateFilterType
        {
            get => _tableViewModel.DateFilterType;
            // The setter writes straight to the table's property and raises no change notification
            // here, so the view only sees a change made elsewhere after UpdateFilteredState runs.
            set => _tableViewModel.DateFilterType = value;
        }

        /// <summary>
        /// Состояние фильтрации (прокси к FinResultsTableViewModel)
        /// </summary>
        public bool IsFiltered
        {
            get => _tableViewModel.IsFiltered;
            set => _tableViewModel.IsFiltered = value;
        }

        /// <summary>
        /// Цвет фона в состоянии фильтрации для основных кнопок
        /// </summary>
        public SolidColorBrush FilterStateBrush => _tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)) 
            ? ColorsUtility.GetBrush("prime_button_bg_brush") 
            : ColorsUtility.GetBrush("secondary_button_bg_brush");

        /// <summary>
        /// Цвет фона в состоянии наведения, при фильтрации для основных кнопок
        /// </summary>
        public SolidColorBrush FilterStateHoverBrush => _tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)) 
            ? ColorsUtility.GetBrush("prime_button_hover_bg_brush") 
            : ColorsUtility.GetBrush("secondary_button_hover_bg_brush");

        /// <summary>
        /// Команда очистки финансовых результатов таблицы
        /// </summary>
        internal ReactiveCommand<Unit, Unit> ClearFinResCommand { get; }

        #region ++ CONSTRUCTORS ++
        /// <summary>
        /// Конструктор ViewModel панели заголовка таблицы финрес
        /// </summary>
        /// <param name="tableViewModel">ViewModel таблицы</param>
        public FinResultsHeaderPanelViewModel(FinResultsTableViewModel tableViewModel)
        {
            _tableViewModel = tableViewModel;

            ClearFinResCommand = ReactiveCommand.Create(ExecuteClearFinRes);
        }
        #endregion ++ CONSTRUCTORS ++

        #region ++ PUBLIC METHODS ++
        /// <summary>
        /// Метод обновления состояния элементов заголовка таблицы
        /// </summary>
        internal void UpdateFilteredState()
        {
            // These properties hold no state of their own and only read the table, so the table
            // must call this method whenever its filters or filtered state change, or the header
            // keeps showing stale values.
            RaisePropertyChanged(nameof(IsFiltered));
            RaisePropertyChanged(nameof(FilterStateBrush));
            RaisePropertyChanged(nameof(FilterStateHoverBrush));
        }
        #endregion ++ PUBLIC METHODS ++

        #region ++ PRIVATE METHODS ++
        /// <summary>
        /// Метод исполнения команды очистки финансовых результатов таблицы
        /// </summary>
        private void ExecuteClearFinRes()
        {
            // The clearing itself is done by the table; this panel only forwards the command.
            _tableViewModel.ClearFinRes();
        }
        #endregion ++ PRIVATE METHODS ++
    }
}
