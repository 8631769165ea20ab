/*
 * Shows one shared tables window, held in the static TradeApp.MainWindow.TablesWidget, and
 * switches it to the table type given as the first argument. If no window exists, one is created
 * from the saved size, position and state. If one exists, asking for the table already shown
 * closes it, while asking for another selects it and brings the window forward. The Closed handler
 * clears the static field so that the next call creates a new window.
 */
using TradeApp.Core.Enums;
using TradeApp.Core.Enums.HotKeys;
using TradeApp.Core.HotKeys;
using TradeApp.ViewModels;
using TradeApp.Windows.Tables;
using Avalonia.Controls;

namespace TradeApp.Windows.MainWindow.Commands;

internal sealed class OpenTablesWindowCommand : HotkeyCommand
{
   public OpenTablesWindowCommand()
   {
      Name = TitleKey = "OpenTablesWindowCommand";
      ToolTipKey = $"{Name}{HintKey}";
      DefaultValue = null;
      VisualOrder = 1;
      HandledList.Add(typeof(MainWindowViewModel));
   }

   protected override void CommandExecute(HotkeyCommandArgs args)
   {
      bool needToShow = false;
      
      if (TradeApp.MainWindow.TablesWidget is null)
      {
         MainWindowViewModel? mainWindow = Core.ProgramCore.DockingManager.ActiveWindow;
         // If no main window is active or the saved position lies on no screen, the size resets to
         // 710 by 400 and the position to the origin.
         if (mainWindow is null || !mainWindow.MainWindow.Screens.All.Any(screen =>
                screen.Bounds.Contains(Models.Configuration.App.TablesWidgetConfig.TablesPosition)))
         {
            Models.Configuration.App.TablesWidgetConfig.TablesWidth = 710;
            Models.Configuration.App.TablesWidgetConfig.TablesHeight = 400;
            Models.Configuration.App.TablesWidgetConfig.TablesPosition = new Avalonia.PixelPoint();
         }

         // A position equal to the default origin point counts as unset, so the window opens
         // centred.
         WindowStartupLocation startupLocation = Models.Configuration.App.TablesWidgetConfig.TablesPosition == new Avalonia.PixelPoint()
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.Manual;
         
         TradeApp.MainWindow.TablesWidget = new TradingTablesWindow
         {
            WindowStartupLocation = startupLocation,
            WindowState = Models.Configuration.App.TablesWidgetConfig.TablesState
         };
         TradeApp.MainWindow.TablesWidget.Closed += TablesWidgetOnClosed;
         TradeApp.MainWindow.TablesWidget.Show();
         TradeApp.MainWindow.TablesWidget.Activate();

         needToShow = true;
      }
      
      
      if (TradeApp.MainWindow.TablesWidget.ViewModel is null)
         return;

      if (args.Args is null || args.Args.Count == 0)
         return;
      
      if (args.Args[0] is not TableType tableType)
         return;

      // needToShow is true only for a window created in this call, so the first press shows the
      // matching table instead of closing it at once.
      if (TradeApp.MainWindow.TablesWidget.ViewModel.SelectedTable == tableType)
      {
         if (!needToShow)
         {
            TradeApp.MainWindow.TablesWidget.Close();
            TradeApp.MainWindow.TablesWidget = null;
         }
      }
      else
      {
         TradeApp.MainWindow.TablesWidget.ViewModel.SelectedTable = tableType;
         TradeApp.MainWindow.TablesWidget.Activate();
      }
   }

   private void TablesWidgetOnClosed(object? sender, EventArgs e)
   {
      TradeApp.MainWindow.TablesWidget.Closed -= TablesWidgetOnClosed;
      TradeApp.MainWindow.TablesWidget = null;
   }
}
