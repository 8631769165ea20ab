/*
 * Adds no members to ReactiveUserControl and requires a reference-type view model.
 */
using ReactiveUI.Avalonia;

namespace TradeApp.Controls
{
	class TradeAppReactiveUserControl<TViewModel> : ReactiveUserControl<TViewModel> where TViewModel : class
	{
	}
}
