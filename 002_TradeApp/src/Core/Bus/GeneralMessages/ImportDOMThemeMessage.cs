/*
 * Imports one or more DOM visual-theme files, picked through the settings window's file picker,
 * into the shared DomViewModel.UserThemes list. ShowDialog posts the whole flow to the UI thread.
 * Each picked file is read, deserialized, given a title that is unique among existing titles,
 * timestamped and appended. When exactly one file is picked and it imports, it also becomes the
 * active DOM theme. A toast then reports the outcome, and the optional selector view model
 * refreshes its list and selection.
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

internal sealed record ImportDOMThemeMessage(SettingsWindow parent, FilePickerOpenOptions filePickerOptions, DOMThemeSelectorViewModel viewModel)
{
    private readonly SettingsWindow parent = parent;
    private readonly FilePickerOpenOptions filePickerOptions = filePickerOptions;
    private readonly DOMThemeSelectorViewModel viewModel = viewModel;

    /// <summary>
    /// Returns at once; the picker, import and notification run later inside the delegate posted to
    /// the UI thread.
    /// </summary>
    internal void ShowDialog()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // ConfigureAwait(true) makes the rest of the method continue on the UI thread,
                // because it changes shared theme lists and configuration and calls view-model
                // methods.
                var files = await parent.StorageProvider.OpenFilePickerAsync(filePickerOptions).ConfigureAwait(true);

                // Takes a snapshot of the titles already in use. It grows as each theme is added,
                // so two picked files carrying the same title still end up with distinct titles.
                var uniqueTitles = DomViewModel.UserThemes
                                               .Select(x => x.Title)
                                               .ToList();

                if (files != null && files.Count > 0)
                {
                    var isImported = false;
                    // Picking two files sets this true, so neither theme becomes the default and
                    // the plural notification variants are chosen.
                    var isMultiple = files.Count > 1;
                    
                    foreach (var file in files)
                    {
                        var path = file.Path.LocalPath;
                        var newSettings = Models.Configuration.DOM.VisualSettings.Deserialize(File.ReadAllText(path));

                        // When deserialization returns null, that file is skipped while the loop
                        // continues with the rest, and the flag switches the toast to the "maybe
                        // imported" variant.
                        if (newSettings == null)
                            isImported = true;
                        else
                        {
                            newSettings.Title = StringUtility.GenerateUniqueTitle(newSettings.Title, true, false, uniqueTitles);
                            newSettings.CreationDate = DateTime.Now;
                            DomViewModel.UserThemes.Add(newSettings);
                            uniqueTitles.Add(newSettings.Title);

                            if (!isMultiple)
                            {
                                // Only reached when a single file was picked, making that theme
                                // the current DOM settings and switching the configured theme type
                                // to Custom.
                                DomViewModel.DefaultSettings = newSettings;
                                ProgramCore.ConfigManager.General.DOMTheme = Models.Configuration.App.Enums.DOMThemeType.Custom;
                            }
                        }
                    }

                    // This branch only publishes a toast, while the success branch below also
                    // writes the notification to the log.
                    if (isImported)
                    {
                        var notifier = ProgramCore.Notifier;
                        var notification = isMultiple ? Models.Notification.AppNotification.DOMThemeListMaybeImported : Models.Notification.AppNotification.DOMThemeMaybeImported;
                        var settings = new Models.Notification.NotificationSettings(Core.Enums.NotificationType.Toast).WithHost(SettingsWindow.Instance);
                        notifier.Publish(notification, settings);
                    }
                    else
                    {
                        var notifier = ProgramCore.Notifier;
                        var notification = isMultiple ? Models.Notification.AppNotification.DOMThemesImported : Models.Notification.AppNotification.DOMThemeImported;

                        ProgramCore.LogManager.Logging(notification, null);
                        var settings = new Models.Notification.NotificationSettings(Core.Enums.NotificationType.Toast).WithHost(SettingsWindow.Instance);
                        notifier.Publish(notification, settings);
                    }

                    // Runs after either outcome. The null-conditional skips the refresh when no
                    // selector view model was supplied.
                    viewModel?.UpdateListVisibility();
                    viewModel?.UpdateSelectedItem();
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the picker, ReadAllText or deserialization. Themes added
                // before the failing file stay in the list, and no toast is shown.
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DOMThemeImportException, ex);
            }
        });
    }
}
