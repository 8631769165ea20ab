/*
 * Moves the main window that received the hotkey to its next tab through the docking manager; no
 * key is bound by default.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class SwitchTabCommand : HotkeyCommand
   {
      public SwitchTabCommand()
      {
         Name = TitleKey = "SwitchTabCommand";
         ToolTipKey = $"{Name}{HintKey}";
         DefaultValue = null;
         VisualOrder = 2;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // The direct cast throws if the window is not a MainWindowViewModel, which is the only
         // type in HandledList.
         MainWindowViewModel viewModel = ((MainWindowViewModel)args.Window);
         
         Core.ProgramCore.DockingManager.NextTab(viewModel);
      }
   }
