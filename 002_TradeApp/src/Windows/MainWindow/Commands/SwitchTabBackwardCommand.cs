/*
 * Moves the main window that received the hotkey to its previous tab through the docking manager;
 * no key is bound by default.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class SwitchTabBackwardCommand : HotkeyCommand
   {
      public SwitchTabBackwardCommand()
      {
         Name = TitleKey = "SwitchTabBackwardCommand";
         ToolTipKey = $"{Name}{HintKey}";
         DefaultValue = null;
         VisualOrder = 3;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;
         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // The direct cast throws if the window is not a MainWindowViewModel, which is the only
         // handled type.
         ViewModels.MainWindowViewModel viewModel = ((TradeApp.ViewModels.MainWindowViewModel)args.Window);
         
         Core.ProgramCore.DockingManager.PrevTab(viewModel);
      }
   }
