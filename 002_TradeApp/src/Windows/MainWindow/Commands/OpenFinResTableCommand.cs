/*
 * Opens the tables window on the accounts table in the prop product, or on the financial results
 * table otherwise, by forwarding to OpenTablesWindowCommand.
 */
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Product;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenFinResTableCommand : HotkeyCommand
   {
      public OpenFinResTableCommand()
      {
         Name = "OpenFinResTableCommand";

         // Caption and hint keys follow the same product check as CommandExecute, so the menu text
         // matches the table the command opens.
         TitleKey = ProductContext.Current.IsProp ? "AccountsMenuCaption" : Name;
         ToolTipKey = ProductContext.Current.IsProp ? "AccountsMenuHint" : $"{Name}{HintKey}";

         DefaultValue = null;
         VisualOrder = 1;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Tables;
         
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // ProductContext is read again when the command runs rather than taken from the
         // constructor. A second press on the same table closes the window.
         var tableType = ProductContext.Current.IsProp ? TableType.Accounts : TableType.FinResults;
         HotkeyCommandArgs hotkeyArgs = new HotkeyCommandArgs(args.Window, true)
         {
            Args = [tableType]
         };

         Core.ProgramCore.HotKeysManager[typeof(OpenTablesWindowCommand)].Command.Execute(hotkeyArgs);
      }
   }
