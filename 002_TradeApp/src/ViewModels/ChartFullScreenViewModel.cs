/*
 * Full-screen chart model: holds the chart passed to the constructor, a header panel model built
 * the same way by both constructors, and a SymbolsSelectorIsOpen flag that raises a change
 * notification only when its value actually changes.
 */
using TradeApp.ViewModels.Controls;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels;

internal sealed class ChartFullScreenViewModel: ViewModelBase
{
	#region Fields and constants

	private bool _isOpen;
	private HeaderPanelViewModel _headerViewModel;
	private ChartViewModel _chartModel;

	#endregion

	#region Properties

	internal HeaderPanelViewModel HeaderViewModel
	{
		get => _headerViewModel;
		private set => _headerViewModel = value;
	}

	internal ChartViewModel ChartModel
	{
		get => _chartModel;
		private set => _chartModel = value;
	}

	internal bool SymbolsSelectorIsOpen
	{
		get => _isOpen;
		set
		{
			if (_isOpen == value)
			{
				return;
			}

			_isOpen = value;

			RaisePropertyChanged(nameof(SymbolsSelectorIsOpen));
		}
	}

	#endregion

	#region Constructors

	#region Constructors . Public

	/// <summary>
	/// Leaves ChartModel null, so only the header is set up.
	/// </summary>
	public ChartFullScreenViewModel()
	{
		HeaderViewModel = new HeaderPanelViewModel(true, false, false);
	}

	public ChartFullScreenViewModel(ChartViewModel chart)
	{
		ChartModel = chart;

		HeaderViewModel = new HeaderPanelViewModel(true, false, false);
	}

	#endregion

	#endregion
}
