/*
 * Toggles the global ShowDebugInfo flag on ProgramCore when Shift+F1 is pressed in a main window;
 * the key is bound by default but hidden from menus.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Product;
using TradeApp.Models;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class DebugInfoCommand : HotkeyCommand
   {
      public DebugInfoCommand()
      {
         Name = "DebugInfoCommand";
         
         DefaultValue = new HotKey(Key.F1, KeyModifiers.Shift);
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;
         IsVisibleInMenu = false;
         Value = DefaultValue;
         
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // Each press flips the flag, so a second press restores the earlier state.
         Core.ProgramCore.ShowDebugInfo = !Core.ProgramCore.ShowDebugInfo;
      }
   }
