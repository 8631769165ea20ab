/*
 * Puts the invoking chart into signal-drawing mode while its key is held, and takes every open
 * chart out of that mode when the key is released.
 */
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using System;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class DrawSignalLevelCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		public DrawSignalLevelCommand()
        {
            Name = (TitleKey = "DrawSignalLevelCommand");
            ToolTipKey = Name + HintKey;
            DefaultValue = null;
            VisualOrder = 4;
            Type = HotkeyType.Chart;
            Group = HotkeyGroup.Drawing;
            IsHold = true;
            HandledList.Add(typeof(ChartViewModel));
        }
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // On release every open chart is reset first, so a chart other than the one now
            // invoking cannot stay in signal mode; ToArray walks a copy of the chart list.
            if (args.IsKeyUp)
            {
                foreach (ChartViewModel enumCharts in ProgramCore.DockingManager.GetCharts().ToArray())
                {
                    enumCharts.DrawSignalMode = false;
                }
            }
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            chartViewModel.DrawSignalMode = !args.IsKeyUp;
        }
    }
}
