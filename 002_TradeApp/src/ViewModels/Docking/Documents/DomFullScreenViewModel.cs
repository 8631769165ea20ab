/*
 * Holds the header panel and order book view models for the full-screen order book view, plus a
 * flag for whether its symbol selector is open.
 */
using TradeApp.ViewModels.Controls;

namespace TradeApp.ViewModels.Docking.Documents;

internal sealed class DOMFullScreenViewModel : ViewModelBase
{
	private bool symbolsSelectorIsOpen;
	private HeaderPanelViewModel headerViewModel;
	private DomViewModel dOMViewModel;

	public DOMFullScreenViewModel() => HeaderViewModel = new HeaderPanelViewModel(true, false, false);
	public DOMFullScreenViewModel(DomViewModel dom) : base() 
	{ 
		DOMViewModel = dom;
		HeaderViewModel = new HeaderPanelViewModel(true, false, false);
	}

	internal HeaderPanelViewModel HeaderViewModel
	{ 
		get => headerViewModel; 
		private set => headerViewModel = value; 
	}

	internal DomViewModel DOMViewModel 
	{ 
		get => dOMViewModel; 
		private set => dOMViewModel = value; 
	}

	internal bool SymbolsSelectorIsOpen
	{
		get => symbolsSelectorIsOpen;
		set
		{
			// Setting the same value raises no change notification.
			if (symbolsSelectorIsOpen == value)
				return;
			symbolsSelectorIsOpen = value;
			RaisePropertyChanged(nameof(SymbolsSelectorIsOpen));
		}
	}
}
