/*
 * Message records that open the connection settings, about, DOM settings and theme-removal
 * dialogs; most post their work to the Avalonia UI thread so they can be triggered from any
 * thread, while the account message only carries a connection. The dialog bodies run as async
 * local functions that catch exceptions themselves, either logging them through the program's log
 * manager or discarding them, because an exception leaving an async void method would not reach
 * the caller. The DOM settings dialog saves a clone of the view model's settings once the dialog
 * closes.
 */
using System.Globalization;

using Avalonia.Controls;
using Avalonia.Threading;

using TradeApp.Controls.Settings.VChart;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.ChartNew.Settings;

using Braroro.Enums;

#pragma warning disable CA1506

namespace TradeApp.Core.Bus.GeneralMessages;

internal sealed record ShowConnectionSettingsMessage(Window? parent, int order, ExchangeType? exchangeType = default)
{
  internal void ShowDialog()
  {
    // Post returns at once and the window opens later on the UI thread, which is why DoShow does
    // its own exception handling.
    Dispatcher.UIThread.Post(DoShow);
    return;

    // ReSharper disable once AsyncVoidMethod
    async void DoShow()
    {
      try
      {
        // The null-forgiving operator only silences the nullable warning, so a null exchange type
        // is still passed through.
        SettingsWindow.ShowInstance(null, parent, order, exchangeType!);
      }
      catch (Exception exception)
      {
        ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, exception);
      }
    }
  }
}

internal sealed record ShowAboutMessage(Window owner)
{
  internal Window OwnerWindow { get; set; } = owner!;

  internal void ShowAboutWindow() => Dispatcher.UIThread.Post(action: () =>
  {
    AboutWindow about = new();
    // Discarding the task means the posted action does not wait for the about window to close.
    _ = about.ShowDialog(OwnerWindow);
  });
}

internal sealed record RestoreLoadedAccountMessage
{
  public RestoreLoadedAccountMessage(IExchangeUserConnection connection)
  {
    Connection = connection;
  }

  internal IExchangeUserConnection Connection { get; init; }
}

internal sealed record ShowDOMSettingsMessage(Window window, Window parent, DomViewModel domViewModel)
{
  internal void ShowDialog()
  {
    Dispatcher.UIThread.Post(DoShow);
    return;

    // ReSharper disable once AsyncVoidMethod
    async void DoShow()
    {
      try
      {
        // On macOS every main window is disabled while the modal DOM dialog is open and re-enabled
        // afterwards; on other platforms the list is empty and both loops are skipped.
        List<MainWindow> windows = ProgramCore.IsMacOS ? ProgramCore.DockingManager.GetMainWindows() : [];

        if (ProgramCore.IsMacOS)
        {
          foreach (MainWindow? mwindow in windows)
          {
            mwindow.IsEnabled = false;
          }
        }

        await window.ShowDialog(parent);

        if (ProgramCore.IsMacOS)
        {
          foreach (MainWindow? mwindow in windows)
          {
            mwindow.IsEnabled = true;
          }
        }

        // A null Symbol gives the key -1, so the settings are stored under -1 and cloned with the
        // string "-1"; invariant formatting keeps that string the same in every culture.
        int hashCode = domViewModel.Symbol?.GetHashCode() ?? -1;
        DOMUserConfig.AddOrUpdateSettings(hashCode, config: domViewModel.UserSettings.Clone(hashCode.ToString(CultureInfo.InvariantCulture)), needSave: true);
      }
      catch (Exception exception)
      {
        ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, exception);
      }
    }
  }
}

internal sealed record RemoveVChartThemeMessage(VChartThemeSelectorControl owner, ThemeSettings selectedTheme)
{
  internal void ShowDialog()
  {
    Dispatcher.UIThread.Post(DoShow);
    return;

    // ReSharper disable once AsyncVoidMethod
    async void DoShow()
    {
      // The flag is set before the confirmation and cleared in finally, so it resets even when the
      // dialog throws.
      owner.IsRemoving = true;
      try
      {
        MessageBox messageBox = new(
          string.Format(CultureInfo.CurrentCulture, ProgramCore.Localizer["RemoveVChartThemeConfirmation"], selectedTheme.Title.Shortener()),
          ProgramCore.Localizer["Confirmation"],
          MessageBox.ButtonsType.YesNo,
          MessageBox.ConfirmationType.Removing);
        // With no settings window instance, the && short-circuits, the message box is never shown,
        // and result is false, so no theme is removed.
        bool result = SettingsWindow.Instance != null && await messageBox.ShowDialog<bool>(SettingsWindow.Instance).ConfigureAwait(continueOnCapturedContext: true);
        if (result)
        {
          (owner.DataContext as VChartThemeSelectorViewModel)?.RemoveTheme(selectedTheme);
        }
      }
      catch (Exception)
      {
        // ignored
      }
      finally
      {
        owner.IsRemoving = false;
      }
    }
  }
}
