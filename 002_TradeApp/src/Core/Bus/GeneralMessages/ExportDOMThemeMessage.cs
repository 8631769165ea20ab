/*
 * Exports a DOM visual theme to a file the user picks. ShowDialog queues work on the Avalonia UI
 * thread and opens the save picker owned by the given settings window. It writes the theme's UTF-8
 * serialization to the chosen local path and announces success with a toast that names the theme.
 * Any exception from the picker, the serialization or the write is logged and turned into an error
 * toast, so nothing escapes the posted callback.
 */
using Avalonia.Platform.Storage;

namespace TradeApp.Core.Bus.GeneralMessages;

/// <summary>
/// Сообщение на экспорт темы для <see cref="Models.Configuration.DOM.DOMDesignConfig"/>.
/// </summary>
internal sealed record ExportDOMThemeMessage(TradeApp.Windows.SettingsWindow parent, FilePickerSaveOptions filePickerOptions,
    TradeApp.Models.Configuration.DOM.VisualSettings selectedTheme)
{
    private readonly TradeApp.Windows.SettingsWindow parent = parent;
    private readonly FilePickerSaveOptions filePickerOptions = filePickerOptions;
    private readonly TradeApp.Models.Configuration.DOM.VisualSettings selectedTheme = selectedTheme;

    /// <summary>
    /// Метод для вызова диалога выбора места сохранения файла и сохранения его на диск.
    /// </summary>
    internal void ShowDialog()
        => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the file write and the toast
                // publishing run back on it.
                var result = await parent.StorageProvider.SaveFilePickerAsync(filePickerOptions)
                .ConfigureAwait(true);

                // A cancelled picker gives a null result, which leaves filePath null and skips the
                // export.
                string? filePath = result?.Path.LocalPath;

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    byte[] bytes = selectedTheme.SerializeUtf8();

                    // WriteAllBytes replaces any existing file at that path.
                    System.IO.File.WriteAllBytes(filePath, bytes);

                    var settings = new Models.Notification.NotificationSettings(Core.Enums.NotificationType.Toast)
                        .WithHost(Windows.SettingsWindow.Instance);
                    ProgramCore.Notifier.Publish(Models.Notification.AppNotification.DOMThemeExported,
                        settings,
                        [selectedTheme.Title]);
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.SaveLoadDialogException, e);

                var settings = new Models.Notification.NotificationSettings(Core.Enums.NotificationType.Toast)
                       .WithHost(Windows.SettingsWindow.Instance);

                ProgramCore.Notifier.Publish(Models.Notification.AppNotification.DOMThemeExportException, settings);
            }
        });
}
