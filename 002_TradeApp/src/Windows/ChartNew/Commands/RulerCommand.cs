/*
 * Shows the chart ruler while Shift is held and hides it on release, for ChartViewModelNew
 * windows. It is a non-global hold command in the Hidden group, and showing is skipped when the
 * chart's top-level window is inactive.
 */
using System;
using Avalonia.Input;
using Avalonia.Controls;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Линейка
    /// </summary>
    sealed class RulerCommand : HotkeyCommand
    {
        /// <summary>
        ///     Конструктор
        /// </summary>
        public RulerCommand()
        {
            Name = "VRulerCommand";
            TitleKey = "RulerCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = new HotKey(Key.None, KeyModifiers.Shift);
            VisualOrder = 5;
            Type = HotkeyType.ChartNew;
            Group = HotkeyGroup.Hidden;
            IsHold = true;
            IsGlobal = false;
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

            // Only key down is gated on the window being active; key up always reaches
            // ToggleRuler, so a ruler shown earlier is still hidden after focus moves away.
            if (!args.IsKeyUp)
            {
                var topLevel = TopLevel.GetTopLevel(window.OwnerWindow) as Window;
                // Comparing with false lets a null topLevel, for example when the owner is not a
                // Window, pass through and show the ruler.
                if (topLevel?.IsActive == false)
                {
                    return;
                }
            }

            // Key down passes true and key up passes false.
            window.ToggleRuler(!args.IsKeyUp);
        }
    }
}
