/*
 * Exports a chart theme to a file. ShowDialog runs on the Avalonia UI thread and asks the settings
 * window's storage provider for a save location. It writes the theme's UTF-8 serialization there
 * and shows a toast with the theme title. Exceptions are logged under the shared save/load dialog
 * entry and replaced by an export-failure toast. The flow matches the DOM theme export, but it
 * uses the PublishToast shortcut instead of building notification settings.
 */
using Avalonia.Platform.Storage;

namespace TradeApp.Core.Bus.GeneralMessages;

/// <summary>
/// Сообщение на экспорт темы для <see cref="TradeApp.Windows.ChartNew.Settings"/>.
/// </summary>
internal sealed record ExportVChartThemeMessage(TradeApp.Windows.SettingsWindow parent, FilePickerSaveOptions filePickerOptions,
    TradeApp.Windows.ChartNew.Settings.ThemeSettings selectedTheme)
{
    private readonly TradeApp.Windows.SettingsWindow parent = parent;
    private readonly FilePickerSaveOptions filePickerOptions = filePickerOptions;
    private readonly TradeApp.Windows.ChartNew.Settings.ThemeSettings selectedTheme = selectedTheme;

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

                // A cancelled picker returns null, which gives a null path, so nothing is written.
                string? filePath = result?.Path.LocalPath;

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    byte[] bytes = selectedTheme.SerializeUtf8();

                    System.IO.File.WriteAllBytes(filePath, bytes);

                    ProgramCore.Notifier.PublishToast(Models.Notification.AppNotification.VChartThemeExported,
                        selectedTheme.Title, Windows.SettingsWindow.Instance);
                }
            }
            catch (Exception e)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.SaveLoadDialogException, e);

                ProgramCore.Notifier.PublishToast(Models.Notification.AppNotification.VChartThemeExportException, Windows.SettingsWindow.Instance);
            }
        });
}
