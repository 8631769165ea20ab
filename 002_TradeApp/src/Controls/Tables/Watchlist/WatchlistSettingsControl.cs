/*
 * Code-behind for a watchlist settings panel, whose pointer-press handlers toggle the spot and
 * futures listing flags on the view model set as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Controls.Tables.Watchlist
{
    public partial class WatchlistSettingsControl : UserControl
    {
        public WatchlistSettingsControl()
        {
            InitializeComponent(); // Убеждаемся, что InitializeComponent вызывается
        }

        // Обработчики кликов по строкам настроек
        private void OnSpotSettingClicked(object? sender, PointerPressedEventArgs e)
        {
            // If the DataContext is null or not a WatchlistViewModel, the press does nothing.
            if (DataContext is WatchlistViewModel vm)
            {
                // Each press inverts the current value, so pressing twice restores it.
                vm.IsSpotListingsEnabled = !vm.IsSpotListingsEnabled;
            }
        }

        private void OnFuturesSettingClicked(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is WatchlistViewModel vm)
            {
                vm.IsFuturesListingsEnabled = !vm.IsFuturesListingsEnabled;
            }
        }
    }
}
