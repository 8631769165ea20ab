/*
 * Flips the chart setting ShowOrders in ProgramCore.ConfigManager from a hotkey with no default
 * binding. The setting lives in shared config rather than on one chart, so a single press affects
 * everything that reads ConfigManager.Chart, not only the chart that received the key.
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
    ///     Команда отображения заявок
    /// </summary>
    sealed class ShowOrdersCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public ShowOrdersCommand()
        {
            Name = "VShowOrdersCommand";
            TitleKey = "ShowOrdersCommand";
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

            // The window check only decides whether the toggle runs; the matched window itself is
            // not used.
            ProgramCore.ConfigManager.Chart.ShowOrders = !ProgramCore.ConfigManager.Chart.ShowOrders;
        }
    }
}
