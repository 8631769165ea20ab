/*
 * Toggles a full-screen window for a ChartViewModelNew, by default F on macOS and F11 elsewhere.
 * If the chart already has a full-screen owner that window is closed; otherwise drags in progress
 * on all main windows are cancelled and a VChartFullScreenWindow is shown as a dialog over the
 * active main window. A static timestamp ignores a close that comes too soon after the last
 * toggle.
 */
using System;
using Avalonia;
using Avalonia.Input;
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Windows.ChartNew.Commands
{
    /// <summary>
    ///     Команда отображения полноэкранного окна графика
    /// </summary>
    sealed class ShowFullScreenWindowCommand : HotkeyCommand
    {
        /// <summary>
        /// Time of the last open or close from DateTime.Now; static, so shared by every instance of
        /// this command.
        /// </summary>
        static DateTime LastShowTime;
        /// <summary>
        ///     Конструктор
        /// </summary>
        public ShowFullScreenWindowCommand()
        {
            Name = "VShowFullScreenWindowCommand";
            TitleKey = "ShowFullScreenWindowCommand";
            ToolTipKey = $"{Name}{HintKey}";
            DefaultValue = new HotKey(ProgramCore.IsMacOS ? Key.F : Key.F11, Avalonia.Input.KeyModifiers.None);
            VisualOrder = 11;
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

            var now = DateTime.Now;
            if (window.FullScreenWindowOwner != null)
            {
                var timeSpan = now - LastShowTime;
                // A close arriving less than 100 ms after the previous toggle is dropped without
                // updating LastShowTime: open at t=0, a press at 60 ms is ignored, a press at 150
                // ms closes.
                if (timeSpan.TotalMilliseconds < 100)
                {
                    return;
                    
                }
                window.FullScreenWindowOwner.Close();
            }
            else
            {
                //сбрасываем перетаскивание окон как на основном окне, так и на других, открытых в полноэкранном режиме
                var windows = ProgramCore.DockingManager.GetMainWindows();
                // Each main window with a DragInstance gets OnDragCancelled before the dialog
                // opens.
                foreach (var item in windows)
                {
                    if (item.DragInstance != null)
                        item.DragInstance.OnDragCancelled();
                }

                var fullScreenWindow = new VChartFullScreenWindow(window);
                //перенос в список последних активированных окон чтобы зарегистрировать его последним активированным
                ProgramCore.FullScreenWindowActivatedWindow.Add(fullScreenWindow);

                // ShowDialog is not awaited, so execution continues to the timestamp update right
                // after the dialog is shown, not after it closes.
                fullScreenWindow.ShowDialog(ProgramCore.DockingManager.ActiveWindow?.MainWindow);
            }
            // Set after both opening and closing, so the 100 ms guard counts from whichever
            // happened last.
            LastShowTime = now;
        }
    }
}
