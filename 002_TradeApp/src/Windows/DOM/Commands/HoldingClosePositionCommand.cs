/*
 * A global hold hotkey, bound to Left Alt by default. While held, it keeps the shared DOM
 * indicator in Close mode, and on release it returns the indicator to None.
 */
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.DOM.Indicators;

namespace TradeApp.Windows.DOM.Commands
{
    internal sealed class HoldingClosePositionCommand : HotkeyCommand
    {
        public HoldingClosePositionCommand()
        {
            Name = TitleKey = nameof(HoldingClosePositionCommand);
            ToolTipKey = Name + HintKey;
            DefaultValue = new HotKey(Key.LeftAlt, Avalonia.Input.KeyModifiers.None);
            IsHold = true;
            IsGlobal = true;
            VisualOrder = 10;

            Type = HotkeyType.DOM;
            Group = HotkeyGroup.Action;

            HandledList.Add(typeof(DomViewModel));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            var indicator = DomViewModel.TradingIndicator;
            DomViewModel.TradingIndicator = !args.IsKeyUp ? IndicatorState.Close : IndicatorState.None;

            // The cursor is refreshed only when the state changes. Release sets None even if
            // CloseModeCommand had set Close, since both commands write the same static indicator.
            if (indicator != DomViewModel.TradingIndicator)
            {
                DomViewModel.UpdateCursor();
            }
        }
    }
}
