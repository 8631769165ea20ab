/*
 * Exports the deals table to CSV when the header's button is clicked. It asks for a save path
 * through the parent window's storage provider and has the view model write the file. It then
 * publishes a toast hosted by the nearest INotifiable ancestor, and logs any exception instead of
 * rethrowing it.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Deals;

public partial class DealsHeaderPanel : UserControl
{
    public DealsHeaderPanel()
    {
        InitializeComponent();
    }

    private async void ExportToCSVButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The save dialog needs a window's storage provider, so without one the click does
        // nothing.
        var parentWindow = this.FindAncestorOfType<Window>();
        if (parentWindow is null)
            return;

        if (DataContext is not DealsHeaderPanelViewModel viewModel)
            return;

        // If no ancestor implements INotifiable, the loop ends with null and the toast gets a null
        // host.
        var parentControl = Parent;
        while (parentControl is not null)
        {
            if (parentControl is INotifiable)
                break;

            parentControl = parentControl.Parent;
        }

        try
        {
            var filter = new FilePickerFileType("*.csv") { Patterns = ["*.csv"] };
            var options = new FilePickerSaveOptions
            {
                Title = ProgramCore.Localizer["SaveDealsTableDialogTitle"],
                DefaultExtension = "csv",
                FileTypeChoices = [filter],
            };

            // ConfigureAwait(true) resumes on the UI context.
            var selectedFile = await parentWindow.StorageProvider.SaveFilePickerAsync(options)
                .ConfigureAwait(true);

            var filePath = selectedFile?.Path.LocalPath;
            // The path is null when the dialog is cancelled.
            if (filePath is null)
                return;

            viewModel.ExportToCsv(filePath);

            var notificationSettings = new NotificationSettings(NotificationType.Toast)
                .WithHost(parentControl as INotifiable);

            // Passes the bare file name, so C:\out\deals.csv gives "deals".
            ProgramCore.Notifier.Publish(
                AppNotification.DealsTableExported,
                notificationSettings,
                Path.GetFileNameWithoutExtension(filePath));
        }
        catch (Exception exception)
        {
            // In an async void handler, this catch keeps failures from escaping as unhandled
            // exceptions.
            ProgramCore.LogManager.Logging(AppNotification.ExportDealsTableException, exception);
        }
    }
}
