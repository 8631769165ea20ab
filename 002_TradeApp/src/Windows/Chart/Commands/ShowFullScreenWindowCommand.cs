/*
 * Toggles a chart between its docked view and a separate full-screen dialog. If the chart already
 * has a full-screen window, that window is closed; otherwise any drag in progress is cancelled and
 * a new full-screen window is shown, owned by the active main window. A shared timestamp drops a
 * close that comes within 100 ms of the previous execution.
 */
using TradeApp.Core;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels.Docking.Documents;
using Avalonia.Input;
using System;

namespace TradeApp.Windows.Chart.Commands
{
    internal sealed class ShowFullScreenWindowCommand : TradeApp.Core.HotKeys.HotkeyCommand
    {
		/// <summary>
		/// Static, so the 100 ms interval is shared by all instances of this command and by every
		/// chart.
		/// </summary>
		private static DateTime _lastExecuteTime;

		public ShowFullScreenWindowCommand()
		{
			Name = (TitleKey = "ShowFullScreenWindowCommand");
			ToolTipKey = Name + HintKey;
			// Defaults to F on macOS and F11 elsewhere, with no modifiers.
			DefaultValue = new HotKey((ProgramCore.IsMacOS == true) ? Key.F : Key.F11, KeyModifiers.None);
			VisualOrder = 11;
			Type = HotkeyType.Chart;
			Group = HotkeyGroup.Action;
			HandledList.Add(typeof(ChartViewModel));
		}

		protected override void CommandExecute(HotkeyCommandArgs args)
        {
            ChartViewModel chartViewModel = args.Window as ChartViewModel;
            if (chartViewModel == null)
            {
                return;
            }
            DateTime now = DateTime.Now;
            if (chartViewModel.FullScreenWindowWindow != null)
            {
                // Example: opened at t = 0 ms, a repeat at 60 ms is dropped, while one at 150 ms
                // closes the window.
                if ((now - _lastExecuteTime).TotalMilliseconds < 100.0)
                {
                    return;
                }
                chartViewModel.FullScreenWindowWindow.Close();
            }
            else
            {
                // Pending drags on every main window are cancelled before the dialog opens.
                foreach (TradeApp.MainWindow mainWindow in ProgramCore.DockingManager.GetMainWindows())
                {
                    if (mainWindow.DragInstance != null)
                    {
                        mainWindow.DragInstance.OnDragCancelled();
                    }
                }
                TradeApp.Windows.Chart.ChartFullScreenWindow prewCharyWindow = new TradeApp.Windows.Chart.ChartFullScreenWindow(chartViewModel);
                ProgramCore.FullScreenWindowActivatedWindow.Add(prewCharyWindow);
                TradeApp.Windows.Chart.ChartFullScreenWindow chartFullScreenWindow = prewCharyWindow;
                TradeApp.ViewModels.MainWindowViewModel activeWindow = ProgramCore.DockingManager.ActiveWindow;
                TradeApp.MainWindow owner;
                // With no active main window, the dialog is shown with a null owner.
                if (activeWindow == null)
                {
                    owner = null;
                }
                else
                {
                    owner = activeWindow.MainWindow;
                }
                chartFullScreenWindow.ShowDialog(owner);
            }
            _lastExecuteTime = now;
        }
    }
}
