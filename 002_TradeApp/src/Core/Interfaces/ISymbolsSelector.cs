/*
 * Contract for a control that picks a symbol. It holds the selector view model, the filter type
 * and whether a connection is used.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.TradingSystem;
using TradeApp.ViewModels.Controls.SymbolsSelector;

namespace TradeApp.Core.Interfaces;

internal interface ISymbolsSelector
{
	SymbolsSelectorViewModel SymbolsSelectorViewModel { get; set; }
	Symbol? Symbol { get; }
	SymbolFilterType SymbolFilterType { get; set; }
	bool UseConnection { get; }

	/// <summary>
	/// Applies a selection passed in as SelectedSymbolArgs.
	/// </summary>
	void SelectSymbol(SelectedSymbolArgs e);
}
