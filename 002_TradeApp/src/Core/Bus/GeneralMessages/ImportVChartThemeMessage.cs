/*
 * Imports VChart theme files chosen in the settings window's file picker into
 * ChartViewModelNew.UserThemes. The flow mirrors the DOM theme import. ShowDialog posts to the UI
 * thread, awaits the picker, deserializes each file into ThemeSettings, renames it against the
 * titles already present, stamps the creation time and appends it. A lone successful import
 * becomes ThemeSettings.Instance and sets the configured chart theme to Custom. The outcome is
 * reported as a toast hosted by the settings window, and the optional selector view model is then
 * refreshed.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using TradeApp.Core.Utils;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;

namespace TradeApp.Core.Bus.GeneralMessages;

internal sealed record ImportVChartThemeMessage(SettingsWindow parent, FilePickerOpenOptions filePickerOptions, VChartThemeSelectorViewModel viewModel)
{
    private readonly SettingsWindow parent = parent;
    private readonly FilePickerOpenOptions filePickerOptions = filePickerOptions;
    private readonly VChartThemeSelectorViewModel viewModel = viewModel;

    internal void ShowDialog()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Continuing on the captured UI context keeps the list changes, the global
                // ThemeSettings.Instance assignment and the view-model calls on the UI thread.
                var files = await parent.StorageProvider.OpenFilePickerAsync(filePickerOptions).ConfigureAwait(true);

                // This list of existing titles is extended after every add, so later files in the
                // same batch are checked against the titles of earlier ones.
                var uniqueTitles = ChartViewModelNew.UserThemes
                                               .Select(x => x.Title)
                                               .ToList();

                if (files != null && files.Count > 0)
                {
                    var isImported = false;
                    // With more than one file, no import is made active and the list variants of
                    // the notifications are used.
                    var isMultiple = files.Count > 1;
                    
                    foreach (var file in files)
                    {
                        var path = file.Path.LocalPath;
                        var newSettings = Windows.ChartNew.Settings.ThemeSettings.Deserialize(File.ReadAllText(path));

                        // A null theme is skipped without stopping the loop. The flag then selects
                        // a "maybe imported" toast instead of the success one.
                        if (newSettings == null)
                            isImported = true;
                        else
                        {
                            newSettings.Title = StringUtility.GenerateUniqueTitle(newSettings.Title, true, false, uniqueTitles);
                            newSettings.CreationDate = DateTime.Now;
                            ChartViewModelNew.UserThemes.Add(newSettings);
                            uniqueTitles.Add(newSettings.Title);

                            if (!isMultiple)
                            {
                                // Runs only for a single-file pick whose content deserialized,
                                // replacing the active chart theme.
                                Windows.ChartNew.Settings.ThemeSettings.Instance = newSettings;
                                ProgramCore.ConfigManager.General.VChartTheme = Models.Configuration.App.Enums.VChartThemeType.Custom;
                            }
                        }
                    }

                    if (isImported)
                    {
                        var notification = isMultiple ? Models.Notification.AppNotification.VChartThemeListMaybeImported : Models.Notification.AppNotification.VChartThemeMaybeImported;
                        // The partial outcome is shown as a toast only and is not logged.
                        ProgramCore.Notifier.PublishToast(notification, SettingsWindow.Instance);
                    }
                    else
                    {
                        var notification = isMultiple ? Models.Notification.AppNotification.VChartThemesImported : Models.Notification.AppNotification.VChartThemeImported;

                        ProgramCore.LogManager.Logging(notification, null);
                        // A successful import is logged before its toast is published.
                        ProgramCore.Notifier.PublishToast(notification, [SettingsWindow.Instance]);
                    }

                    viewModel?.UpdateListVisibility();
                    viewModel?.UpdateSelectedItem();
                }
            }
            catch (Exception ex)
            {
                // Picker, file-read and parse exceptions end the loop here. Themes appended before
                // the failure are kept, and neither the toast nor the view-model refresh runs.
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.VChartThemeImportException, ex);
            }
        });
    }
}
