/*
 * Opens the tables window on the deals table by forwarding to OpenTablesWindowCommand with
 * TableType.Deals as the only argument.
 */
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenDealsTableCommand : HotkeyCommand
   {
      public OpenDealsTableCommand()
      {
         Name = TitleKey = "OpenDealsTableCommand";
         ToolTipKey = $"{Name}{HintKey}";
         DefaultValue = null;
         VisualOrder = 4;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Tables;
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // Because the forwarded command closes the window when its table is already selected,
         // pressing this key again while deals are shown closes the tables window.
         HotkeyCommandArgs hotkeyArgs = new HotkeyCommandArgs(args.Window, true)
         {
            Args = [TableType.Deals]
         };

         Core.ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(hotkeyArgs);
      }
   }
