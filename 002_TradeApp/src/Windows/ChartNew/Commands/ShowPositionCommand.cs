/*
 * Flips ShowPosition in the shared chart config when the hotkey fires on a ChartViewModelNew;
 * DefaultValue is null, so no key is bound by default. Because the value sits in
 * ProgramCore.ConfigManager.Chart and not on the chart, the change is not limited to the window
 * that handled the key.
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
    ///     Команда отображения позиции
    /// </summary>
    sealed class ShowPositionCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public ShowPositionCommand()
        {
            Name = "VShowPositionCommand";
            TitleKey = "ShowPositionCommand";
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

            // The matched window is only a guard here; reading and writing the config value happen
            // without it.
            ProgramCore.ConfigManager.Chart.ShowPosition = !ProgramCore.ConfigManager.Chart.ShowPosition;
        }
    }
}
