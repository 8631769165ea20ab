using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда уменьшения таймфрейма
    /// </summary>
    sealed class DecreaseTimeframeCommand : HotkeyCommand
    {
        public DecreaseTimeframeCommand()
        {
            Name = "VDecreaseTimeframeCommand";
            TitleKey = "DecreaseTimeframeCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = new HotKey(Key.OemMinus, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 1;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Timeframe;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not ChartViewModelNew chart)
            {
                return;
            }

            // Each press moves one step down.
            chart.DecreaseTimeFrame();
        }
    }
}
