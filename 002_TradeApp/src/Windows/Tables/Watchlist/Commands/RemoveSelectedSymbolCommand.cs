/*
 * Defines a watchlist hotkey action, bound by default to Delete with no modifiers, that removes
 * the view model's selected entries. It ignores other window types.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Tables.Watchlist;

namespace TradeApp.Windows.Tables.Watchlist.Commands
{
	internal sealed class RemoveSelectedSymbolCommand : HotkeyCommand
	{
		public RemoveSelectedSymbolCommand()
		{
			Name = TitleKey = "RemoveSelectedSymbolCommand";
			DefaultValue = new HotKey(Key.Delete, KeyModifiers.None);
			// The current binding starts equal to the default, so Delete works without any user
			// setup.
			Value = DefaultValue;
			Type = HotkeyType.Watchlist;
			Group = HotkeyGroup.Action;
			IsVisibleInMenu = false;

			HandledList.Add(typeof(WatchlistViewModel));
		}

		protected override void CommandExecute(HotkeyCommandArgs args)
		{
			if (args.Window is not WatchlistViewModel viewModel)
			{
				return;
			}
			
			viewModel.RemoveSelected();
		}
	}
}
