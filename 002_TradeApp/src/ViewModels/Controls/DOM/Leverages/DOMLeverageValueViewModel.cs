/*
 * Holds one leverage row of the DOM leverage popup, with its maximum position size preformatted as
 * text, or empty when no size is known.
 */
using TradeApp.Core.Utils;

namespace TradeApp.ViewModels.Controls.DOM.Leverages;

internal sealed class DOMLeverageValueViewModel : ViewModelBase
{
	public DOMLeverageValueViewModel(decimal leverage, decimal? maxPS, bool isCurrentLeverage)
	{
		Leverage = leverage;
		MaxPS = maxPS;
		IsChecked = isCurrentLeverage;
		MaxPSStr = MaxPS is null
			? string.Empty
			: TextUtility.ValueToText(MaxPS.Value);
	}
	
	public decimal Leverage { get; init; }

	public decimal? MaxPS { get; init; }

	public string MaxPSStr { get; init; }

	public bool IsChecked { get; init; }
}
