/*
 * Removes every signal level from a ChartViewModelNew when its hotkey fires; DefaultValue is null,
 * so no key is assigned by default. The constructor registers the command in the Drawing group,
 * and the handler returns early unless the window in the arguments is a ChartViewModelNew.
 */
using System;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда очистки всех сигнальных уровней
    /// </summary>
    sealed class RemoveAllSignalLevelsCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public RemoveAllSignalLevelsCommand()
        {
            Name = "VRemoveAllSignalLevelsCommand";
            TitleKey = "RemoveAllSignalLevelsCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            VisualOrder = 4;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Drawing;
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

            // Only signal levels are removed here; other drawings are cleared separately by
            // ClearAllDrawings in the drawings command.
            window.ClearSignalLevels();
        }
    }
}
