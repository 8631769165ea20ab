/*
 * Opens the groups selector of the active tab in the main window that received the hotkey.
 */
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class ChooseGroupCommand : HotkeyCommand
   {
      #region Ctor

      public ChooseGroupCommand()
      {
         Name = "ChooseGroupCommand";
         // Title and tooltip use the ChooseInstrumentCommand key while Name stays
         // ChooseGroupCommand.
         TitleKey = "ChooseInstrumentCommand";
         ToolTipKey = $"{TitleKey}{HintKey}";
         DefaultValue = null;
         VisualOrder = 1;
         Type = HotkeyType.Default;
         Group = HotkeyGroup.Action;

         HandledList.Add(typeof(ViewModels.MainWindowViewModel));
      }

      #endregion

      #region Public methods

      protected override void CommandExecute(HotkeyCommandArgs args)
      {
         // TabActiveDocuments is looked up by the main window view model, the only handled type.
         // The selector opens only when that window's active document is a tab group; otherwise
         // the hotkey does nothing.
         if (Core.ProgramCore.DockingManager.GetFactory().TabActiveDocuments[(ViewModels.MainWindowViewModel)args.Window] is TabGroupViewModel tabDocument)
         {
            tabDocument.OpenGroupsSelector();
         }
      }

      #endregion
   }
