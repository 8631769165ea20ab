/*
 * Toggles the static close-mode indicator shared by all DOMs and refreshes the cursor when the
 * state changes.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class CloseModeCommand : HotkeyCommand
    {
        public CloseModeCommand()
        {
            Name = TitleKey = nameof(CloseModeCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 9;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            var indicator = DomViewModel.TradingIndicator;
            // From Close the indicator goes to None. From any other state it goes to Close.
            DomViewModel.TradingIndicator = indicator != IndicatorState.Close ? IndicatorState.Close : IndicatorState.None;

            // The cursor update reads the static indicator, so it runs only after the new state is
            // stored and only if the state differs from the old one.
            if (indicator != DomViewModel.TradingIndicator)
            {
                DomViewModel.UpdateCursor();
            }
        }
    }
}
