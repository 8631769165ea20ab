/*
 * Builds a support report at a location the user chooses. ShowDialog posts to the Avalonia UI
 * thread and opens the main window's save picker. When a path comes back, it hands that path to
 * ProgramCore.ExportSupportReport. Failures anywhere along this path are logged and reported by an
 * error toast hosted on the settings window instance.
 */
using Avalonia.Platform.Storage;

namespace TradeApp.Core.Bus.GeneralMessages;

/// <summary>
/// Сообщение на создания отчета в поддержку с последующим экспортом.
/// </summary>
internal sealed record ExportSupReportMessage(MainWindow parent, FilePickerSaveOptions filePickerOptions)
{
    private readonly MainWindow parent = parent;
    private readonly FilePickerSaveOptions filePickerOptions = filePickerOptions;

    /// <summary>
    /// Метод для вызова диалога выбора места сохранения файла и сохранения его на диск.
    /// </summary>
    internal void ShowDialog()
        => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                var result = await parent.StorageProvider.SaveFilePickerAsync(filePickerOptions)
                .ConfigureAwait(true);

                string? filePath = result?.Path.LocalPath;

                // If the picker is cancelled or the path is blank, the call ends quietly with no
                // report and no notification.
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    ProgramCore.ExportSupportReport(filePath);
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.SaveLoadDialogException, e);

                var settings = new Models.Notification.NotificationSettings(Core.Enums.NotificationType.Toast)
                    .WithHost(Windows.SettingsWindow.Instance);

                ProgramCore.Notifier.Publish(Models.Notification.AppNotification.SupReportExportException, settings);
            }
        });
}
