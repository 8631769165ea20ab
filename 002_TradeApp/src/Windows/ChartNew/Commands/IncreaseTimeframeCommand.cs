/*
 * Binds a chart hotkey, by default the plus key with no modifiers, that asks a ChartViewModelNew
 * to move to a larger timeframe. The constructor fills in the registration data inherited from
 * HotkeyCommand, and CommandExecute works only when the window in the arguments is that same type.
 */
using System;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда увеличения таймфрейма
    /// </summary>
    sealed class IncreaseTimeframeCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public IncreaseTimeframeCommand()
        {
            Name = "VIncreaseTimeframeCommand";
            TitleKey = "IncreaseTimeframeCommand";
            // The tooltip key is Name followed by HintKey, so changing Name also changes the
            // tooltip key.
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = new HotKey(Key.OemPlus, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 0;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Timeframe;
            HandledList.Add(typeof(ChartViewModelNew));
        }

        /// <summary>
        ///     Обработка команды
        /// </summary>
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // Any other window type, or null, fails the pattern match and the key press is
            // ignored.
            if (args.Window is not ChartViewModelNew window)
            {
                return;
            }

            window.IncreaseTimeFrame();
        }
    }
}
