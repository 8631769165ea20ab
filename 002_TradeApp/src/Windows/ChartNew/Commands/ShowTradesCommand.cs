/*
 * Flips ShowDeals in ProgramCore.ConfigManager.Chart from a hotkey with no default binding,
 * handled for ChartViewModelNew. The command is named for trades while the flag it toggles is
 * ShowDeals, and the flag is shared config rather than per-chart state.
 */
using System;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда отображения сделок
    /// </summary>
    sealed class ShowTradesCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public ShowTradesCommand()
        {
            Name = "VShowTradesCommand";
            TitleKey = "ShowTradesCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 5;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Action;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        /// <summary>
        ///     Обработка команды
        /// </summary>
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            if (args.Window is not ChartViewModelNew window)
            {
                return;
            }

            // The new value is the negation of the current one, so two presses return the setting
            // to where it started.
            ProgramCore.ConfigManager.Chart.ShowDeals = !ProgramCore.ConfigManager.Chart.ShowDeals;
        }
    }
}
