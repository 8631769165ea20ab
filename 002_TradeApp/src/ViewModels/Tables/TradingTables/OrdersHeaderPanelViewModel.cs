using Avalonia.Media;
using ReactiveUI;
using TradeApp.Core.Utils;
using TradeApp.Models.Tables;

namespace TradeApp.ViewModels.Tables.TradingTables
{
    // ViewModel, описывающий шапку таблицы ордеров.
    //
    // Основные задачи:
    //  - Хранить информацию о состоянии фильтров таблицы.
    //  - Высчитывать цвета кнопок для их подсветки.
    //  - Обрабатывать нажатие на кнопку отмены ордеров.
    internal sealed class OrdersHeaderPanelViewModel : ViewModelBase
    {
        // Ссылка на TableViewModel таблицы, к которой относится данная шапка.
        private readonly OrdersTableViewModel _tableViewModel;

        // Команда, которая активируется при нажатии кнопки 'Отмена' в шапке таблицы ордеров
        private readonly ReactiveCommand<Unit, Unit> _cancelAllOrdersCommand;
        internal ReactiveCommand<Unit, Unit> CancelAllOrdersCommand => _cancelAllOrdersCommand;

        public OrdersHeaderPanelViewModel(OrdersTableViewModel tableViewModel)
        {
            _tableViewModel = tableViewModel;

            // The command has no can-execute condition, so the cancel button is always enabled.
            _cancelAllOrdersCommand = ReactiveCommand.Create(HandleCancelAllOrders);
        }

        // Свойство, информирующее вьюху о состоянии фильтра.
        public bool IsFiltered
        {
            // No local state is kept: both read and write go straight to the table view model.
            get => _tableViewModel.IsFiltered;
            set => _tableViewModel.IsFiltered = value;
        }

        // Свойство, отвечает за цвет кнопки фильтрации.
        public SolidColorBrush FilterStateBrush =>
            _tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)) ?
            ColorsUtility.GetBrush("prime_button_bg_brush") : ColorsUtility.GetBrush("secondary_button_bg_brush");

        // Свойство, отвечает за цвет кнопки фильтрации при наведении.
        public SolidColorBrush FilterStateHoverBrush =>
            _tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)) ?
            ColorsUtility.GetBrush("prime_button_hover_bg_brush") : ColorsUtility.GetBrush("secondary_button_hover_bg_brush");

        // Метод для обновления информации о состоянии фильтров таблицы
        internal void UpdateFilteredState()
        {
            // The brushes and IsFiltered are computed on each read and raise no change notice
            // themselves, so the view only refreshes when this is called after filters or filter
            // text change.
            RaisePropertyChanged(nameof(IsFiltered));
            // The brush is primary if any filter has non-whitespace text; with an empty filter
            // list it is secondary.
            RaisePropertyChanged(nameof(FilterStateBrush));
            RaisePropertyChanged(nameof(FilterStateHoverBrush));
        }

        // Метод, вызывающий команду отмены всех ордеров
        private void HandleCancelAllOrders()
        {
            // This is called on the OrdersTableViewModel type, not on the _tableViewModel
            // instance.
            OrdersTableViewModel.CancelAllOrders();
        }
    }
}
