/*
 * Clears all drawings on a ChartViewModelNew through a hotkey that has no default binding, since
 * DefaultValue is null. The handler acts only when the arguments carry a ChartViewModelNew and
 * otherwise returns without doing anything.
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
    ///     Команда очистки всех рисунков
    /// </summary>
    sealed class RemoveAllDrawingsCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public RemoveAllDrawingsCommand()
        {
            Name = "VRemoveAllDrawingsCommand";
            TitleKey = "RemoveAllDrawingsCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = null;
            // Shares HotkeyGroup.Drawing with the signal-level clearing command, which uses
            // VisualOrder 4 against this one's 5.
            VisualOrder = 5;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Drawing;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        /// <summary>
        ///     Обработка команды
        /// </summary>
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // The cast both filters out other windows and gives the typed reference needed for
            // ClearAllDrawings.
            if (args.Window is not ChartViewModelNew window)
            {
                return;
            }

            window.ClearAllDrawings();
        }
    }
}
