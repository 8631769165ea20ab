/*
 * Exposes the header-panel state and commands for a positions table by reading from, and
 * forwarding to, a shared PositionsTableViewModel. The constructor subscribes to the table's
 * selected-position event, so the clear-position visibility is re-raised whenever the selection
 * changes; Dispose removes that handler. The filter flag and both brush properties are computed on
 * every read, so UpdateFilteredState must be called after filters change for bindings to refresh.
 */
using Avalonia.Media;
using ReactiveUI;
using Braroro.Enums;
using TradeApp.Core.Utils;
using System;

namespace TradeApp.ViewModels.Tables.TradingTables;

internal sealed class PositionsHeaderPanelViewModel : ViewModelBase
{
    readonly PositionsTableViewModel _tableViewModel;
    readonly ReactiveCommand<Unit, Unit> _closeAllPositionsCommand;
    readonly ReactiveCommand<Unit, Unit> _clearSpotPositionCommand;

    public PositionsHeaderPanelViewModel(PositionsTableViewModel tableViewModel)
    {
        _tableViewModel = tableViewModel;
        // This subscription keeps the handler attached to the table's event until Dispose is
        // called.
        _tableViewModel.OnSelectedPositionChanged += OnSelectedPositionChanged;
        _closeAllPositionsCommand = ReactiveCommand.Create(CloseAllPositions);
        _clearSpotPositionCommand = ReactiveCommand.Create(ClearSpotPosition);
    }

    public bool IsClearPositionVisible
    {
        // A null selection returns false without dereferencing Position; otherwise the result is
        // true only for Spot symbols.
        get => _tableViewModel.SelectedPosition != null && _tableViewModel.SelectedPosition.Position.Symbol.Type == SymbolType.Spot;
    }

	public bool IsFiltered
	{
		get => _tableViewModel.IsFiltered;
		set => _tableViewModel.IsFiltered = value;
	}

	public SolidColorBrush FilterStateBrush
	{
		get
		{
			// If any filter has non-whitespace text (for example "BTC" among blank filters), the
			// prime brush is used; if all filters are blank or there are none, the secondary brush
			// is used.
			if (_tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)))
				return ColorsUtility.GetBrush("prime_button_bg_brush");
			else
				return ColorsUtility.GetBrush("secondary_button_bg_brush");
		}
	}

	public SolidColorBrush FilterStateHoverBrush
	{
		get
		{
			if (_tableViewModel.TableFilters.Exists(x => !string.IsNullOrWhiteSpace(x.FilterText)))
				return ColorsUtility.GetBrush("prime_button_hover_bg_brush");
			else
				return ColorsUtility.GetBrush("secondary_button_hover_bg_brush");
		}
	}

	internal ReactiveCommand<Unit,Unit> CloseAllPositionsCommand
    {
        get => _closeAllPositionsCommand;
    }

    internal ReactiveCommand<Unit, Unit> ClearSpotPositionCommand
    {
        get => _clearSpotPositionCommand;
    }

    public void Dispose()
    {
        if((object)_tableViewModel != null)
        {
            _tableViewModel.OnSelectedPositionChanged -= OnSelectedPositionChanged;
        }
    }

    internal void CloseAllPositions()
    {
        _tableViewModel.CloseAllPositions();
        // Closing positions can change the selection this visibility depends on, so bindings are
        // told to re-read it.
        RaisePropertyChanged(nameof(IsClearPositionVisible));
    }

    internal void ClearSpotPosition()
    {
        _tableViewModel.ClearSpotPosition();
        UpdateClearPositionState();
    }

    internal void UpdateFilteredState()
	{
        RaisePropertyChanged(nameof(IsFiltered));
		RaisePropertyChanged(nameof(FilterStateBrush));
		RaisePropertyChanged(nameof(FilterStateHoverBrush));
	}

    internal void UpdateClearPositionState()
    {
        RaisePropertyChanged(nameof(IsClearPositionVisible));
    }

    private void OnSelectedPositionChanged(object sender, EventArgs a)
    {
        UpdateClearPositionState();
    }
}
