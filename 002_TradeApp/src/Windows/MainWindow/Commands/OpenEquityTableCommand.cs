/*
 * Opens the tables window on the equity table by forwarding to OpenTablesWindowCommand with
 * TableType.Equity as the only argument.
 */
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenEquityTableCommand : HotkeyCommand
   {
      public OpenEquityTableCommand()
      {
         Name = TitleKey = "OpenEquityTableCommand";
         ToolTipKey = $"{Name}{HintKey}";
         DefaultValue = null;
         VisualOrder = 5;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Tables;
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // A repeated press while equity is already the selected table closes the tables window,
         // since the forwarded command toggles on a matching table type.
         HotkeyCommandArgs hotkeyArgs = new HotkeyCommandArgs(args.Window, true)
         {
            Args = [TableType.Equity]
         };

         Core.ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(hotkeyArgs);
      }
   }
