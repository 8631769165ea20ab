/*
 * Asks, through the message bus, for the connection settings to be shown over the main window,
 * optionally on a given tab and exchange.
 */
using Braroro.Enums;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Interfaces;
using TradeApp.ViewModels;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenSettingsCommand : HotkeyCommand
{
   protected override void CommandExecute(HotkeyCommandArgs args)
   {
      int tabIndex = 0;
      ExchangeType? exchangeType = null;
      
      // Args holds an optional tab index and then an optional exchange type. With zero or more
      // than two items, tab 0 and no exchange are used. Unboxing throws if the items have other
      // types.
      if (args.Args.Count == 1)
      {
         tabIndex = (int)args.Args[0];
      }
      else if (args.Args.Count == 2)
      {
         tabIndex = (int)args.Args[0];
         exchangeType = (ExchangeType)args.Args[1];   
      }

      // The cast throws if the window is not a MainWindowViewModel.
      MainWindowViewModel viewModel = (MainWindowViewModel)(object)args.Window;
      TradeApp.MainWindow hostWindow = viewModel.MainWindow;

      Core.ProgramCore.BusService.SendMessage(TradeApp.TradingSystem.TradingCore.TradingSystem, Core.ProgramCore.DockingManager,
         new ShowConnectionSettingsMessage(hostWindow, tabIndex, exchangeType));
   }
}
