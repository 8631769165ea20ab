/*
 * A centering hotkey, bound to Enter by default, that recentres DOMs with one message sent from
 * the main window view model.
 */
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Messages;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CenteringAllCommand : HotkeyCommand
    {
        /// <summary>
        /// This constant lets other code refer to the command's key. It also serves as both Name
        /// and TitleKey.
        /// </summary>
        internal const string NameKey = "CenteringAllCommand";

        public CenteringAllCommand()
        {
            Name = TitleKey = NameKey;
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.Enter, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 1;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Centering;

            HandledList.Add(typeof(MainWindowViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not MainWindowViewModel vm)
            {
                return;
            }

            // The target is the DomViewModel type rather than one instance. CenteringCommand
            // differs: it addresses only the DOM it is pressed in.
            ProgramCore.BusService.SendMessage(vm, typeof(DomViewModel), new DomCenteringMessage());
        }
    }
}
