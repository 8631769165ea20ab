/*
 * Sets the chart magnet while a hotkey, by default Control with no other key, is held. It is a
 * global hold command handled for MainWindowViewModel, and it writes to the static
 * ChartWindowNew.MagnetState rather than to any one chart.
 */
using System;
using Avalonia.Input;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда магнита
    /// </summary>
    sealed class MagnetCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public MagnetCommand()
        {
            Name = "VMagnetCommand";
            TitleKey = "MagnetCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = new HotKey(Key.None, KeyModifiers.Control);
            VisualOrder = 5;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Action;
            IsHold = true;
            IsGlobal = true;
            HandledList.Add(typeof(MainWindowViewModel));
        }

        /// <summary>
        ///     Обработка команды
        /// </summary>
        protected override void CommandExecute(HotkeyCommandArgs args)
        {
            // Key down sets the magnet on and key up sets it off, so it lasts only while the key
            // is held; the window in args is not checked.
            ChartWindowNew.MagnetState = !args.IsKeyUp;
        }
    }
}
