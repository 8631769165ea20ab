using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Opens the chart's instrument selector.
    /// </summary>
    sealed class ChooseChartInstrumentCommand : HotkeyCommand
    {
        public ChooseChartInstrumentCommand()
        {
            Name = "VChooseChartInstrumentCommand";
            TitleKey = "ChooseChartInstrumentCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 0;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Action;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not ChartViewModelNew chart)
            {
                return;
            }

            chart.OpenInstrumentSelector();
        }
    }
}
