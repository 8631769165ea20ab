/*
 * Backs the header panel of a deals table by forwarding filter state, CSV export and clearing to
 * the DealsTableViewModel it wraps. The filter button brushes are computed on each read, so
 * UpdateFilteredState must be called after filters change for bindings to pick up new values.
 */
using ReactiveUI;
using System.IO;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using Braroro.Enums;
using TradeApp.Models.Tables.TradingTables;
using TradeApp.TradingSystem.Interfaces;
using Avalonia.Media;

namespace TradeApp.ViewModels.Tables.TradingTables;

internal sealed class DealsHeaderPanelViewModel : ViewModelBase
{
    private readonly DealsTableViewModel _dataContext;

    public DealsHeaderPanelViewModel(DealsTableViewModel tableViewModel)
    {
        _dataContext = tableViewModel;

        ClearDealsCommand = ReactiveCommand.Create(ClearDeals);
    }

    public ReactiveCommand<Unit, Unit> ClearDealsCommand { get; }

    /// <summary>
    /// Reads and writes go straight to the table, so this class keeps no filter state of its own.
    /// </summary>
    public bool IsFiltered
    {
        get => _dataContext.IsFiltered;
        set => _dataContext.IsFiltered = value;
    }

    public SolidColorBrush FilterStateBrush
    {
        get
        {
            // Any filter with non-blank text selects the prime brush; only whitespace or empty
            // text counts as no filter.
            if (_dataContext.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)))
                return ColorsUtility.GetBrush("prime_button_bg_brush");
            return ColorsUtility.GetBrush("secondary_button_bg_brush");
        }
    }

    public SolidColorBrush FilterStateHoverBrush
    {
        get
        {
            if (_dataContext.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)))
                return ColorsUtility.GetBrush("prime_button_hover_bg_brush");
            return ColorsUtility.GetBrush("secondary_button_hover_bg_brush");
        }
    }

    public void ExportToCsv(string path)
    {
        _dataContext.ExportToCsv(path);
    }

    internal void UpdateFilteredState()
    {
        this.RaisePropertyChanged(nameof(IsFiltered));
        this.RaisePropertyChanged(nameof(FilterStateBrush));
        this.RaisePropertyChanged(nameof(FilterStateHoverBrush));
    }

    private void ClearDeals() => _dataContext.ClearDeals();
}
