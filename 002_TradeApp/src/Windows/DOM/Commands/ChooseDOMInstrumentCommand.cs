/*
 * Opens the instrument selector of the DOM or trade tape window where the hotkey is pressed. Other
 * window types are ignored without error.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class ChooseDOMInstrumentCommand : HotkeyCommand
    {
        public ChooseDOMInstrumentCommand()
        {
            Name = nameof(ChooseDOMInstrumentCommand);
            // The title key is shared text while Name stays unique, so the tooltip key is built
            // from Name rather than from the title.
            TitleKey = "ChooseInstrumentCommand";
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 0;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
            // Both view model types are registered, matching the two branches below.
            HandledList.Add(typeof(TradeTapeViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is DomViewModel domVm)
            {
                domVm.OpenInstrumentSelector();
            }
            else if (args.Window is TradeTapeViewModel tradeTapeVm)
            {
                tradeTapeVm.OpenInstrumentSelector();
            }
        }
    }
}
