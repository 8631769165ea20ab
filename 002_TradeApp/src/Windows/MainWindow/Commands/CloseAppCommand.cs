/*
 * Closes the main window when Meta+Q is pressed on macOS; on other systems the key is bound but
 * does nothing.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Product;
using TradeApp.Models;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class CloseAppCommand : HotkeyCommand
   {
      public CloseAppCommand()
      {
         Name = "CloseAppCommand";
         
         // Value starts as the default binding so the shortcut works without any user setup, while
         // the entry stays out of menus.
         DefaultValue = new HotKey(Key.Q, KeyModifiers.Meta);
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;
         IsVisibleInMenu = false;
         Value = DefaultValue;
         
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // Both the x64 and arm64 macOS values qualify. The null-conditional pattern skips the
         // close when the window is not a main window view model or has no MainWindow.
         if (Core.ProgramCore.CurrentOS == Core.Enums.OperatingSystem.MacOSx64 || Core.ProgramCore.CurrentOS == Core.Enums.OperatingSystem.MacOSarm64)
         {
            if ((args.Window as ViewModels.MainWindowViewModel)?.MainWindow is { } mainWindow)
            {
               mainWindow.Close();
            }
         }
      }
   }
