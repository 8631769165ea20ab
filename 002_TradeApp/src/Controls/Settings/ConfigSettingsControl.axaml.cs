/*
 * Lets the user save the current layout configuration to a file, load one from a file, reopen one
 * starting from the autosave folder, or reset the layout by restarting the application. Every file
 * dialog comes from the storage provider of the control's ancestor window. Saving and loading go
 * through ConfigurationFile, while resetting asks for confirmation and then hands a command-line
 * argument to ProgramCore.RestartApplication. Loading and restoring share
 * ActivateLayoutSettingsAsync and differ only in the folder the dialog suggests.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.Windows;
using ConfigurationFile = TradeApp.Core.Configuration.ConfigurationFile;

namespace TradeApp.Controls.Settings;

public partial class ConfigSettingsControl : UserControl
{
    public ConfigSettingsControl()
    {
        InitializeComponent();
        // Each control instance builds its own view model once; it is not recreated if the control
        // is attached again.
        DataContext = new LayoutSettingsViewModel();
    }

    /// <summary>
    /// Prefixing "*" turns the bare extension into a glob that matches any file name ending in it.
    /// </summary>
    private static string LayoutFilePattern => "*" + ConfigurationFile.Extension;

    private static string LayoutFileExtension => ConfigurationFile.Extension;

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        // Clearing the DataContext on detach drops the view model reference; a control that is
        // attached again keeps a null DataContext.
        DataContext = null;
        base.OnDetachedFromLogicalTree(e);
    }

    private async void SaveConfigButton_OnClick(object sender, RoutedEventArgs a)
    {
        var window = this.FindAncestorOfType<Window>();
        if (window is null) return;

        // Walks up the logical parents to the first INotifiable, which hosts the toast after
        // saving; without one the handler returns before showing any dialog.
        var parent = Parent;
        while (parent is not null && parent is not INotifiable) parent = parent.Parent;
        if (parent is null) return;

        try
        {
            var layoutFileType = new FilePickerFileType(ProgramCore.Localizer["LayoutFileFilterTitle"])
            {
                Patterns = [LayoutFilePattern]
            };

            FilePickerSaveOptions saveOptions = new()
            {
                Title = ProgramCore.Localizer["SaveLayoutDialogTitle"],
                DefaultExtension = LayoutFileExtension,
                FileTypeChoices = [layoutFileType]
            };

            // A cancelled dialog yields a null file, so fileName is null and nothing is saved.
            var file = await window.StorageProvider.SaveFilePickerAsync(saveOptions).ConfigureAwait(true);
            var fileName = file?.Path.LocalPath;

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                ConfigurationFile.SaveConfiguration(fileName, false);
                if (parent is INotifiable notifiable)
                {
                    var settings = new NotificationSettings(NotificationType.Toast).WithHost(notifiable);
                    // Only the bare name appears in the toast, so "C:\\cfg\\main.ext" is reported
                    // as "main".
                    ProgramCore.Notifier.Publish(AppNotification.LayoutSaved, settings, System.IO.Path.GetFileNameWithoutExtension(fileName));
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure from the picker or the save is logged here, because an exception
            // escaping an async void handler is not observed by any caller.
            ProgramCore.LogManager.Logging(AppNotification.SaveLoadDialogException, exception);
        }
    }

    private async void LoadConfigButton_OnClick(object sender, RoutedEventArgs a)
    {
        await ActivateLayoutSettingsAsync(false).ConfigureAwait(true);
    }

    private async void RestoreConfigButton_OnClick(object sender, RoutedEventArgs a)
    {
        await ActivateLayoutSettingsAsync(true).ConfigureAwait(true);
    }

    private async void NewConfigButton_OnClick(object sender, RoutedEventArgs a)
    {
        var dialog = new MessageBox(
            ProgramCore.Localizer["CreateNewLayoutConfirmation"],
            ProgramCore.Localizer["Confirmation"],
            MessageBox.ButtonsType.YesNo,
            MessageBox.ConfirmationType.Removing);

        // The dialog needs a Window owner; when the top level is not a Window, the handler returns
        // without asking.
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        var responce = await dialog.ShowDialog<bool>(window).ConfigureAwait(true);

        if (responce)
        {
            // Builds one argument from "/layout_reset" followed by the AutoLogin, Login and
            // PasswordEncrypted values, with each value preceded by ":::". The capacity of 1024 is
            // only an initial size.
            var payload = new StringBuilder(1024);
            payload.Append("/layout_reset");
            payload.Append(':');
            payload.Append(':');
            payload.Append(':');
            payload.Append(ProgramCore.ConfigManager.General.AutoLogin);
            payload.Append(':');
            payload.Append(':');
            payload.Append(':');
            payload.Append(ProgramCore.ConfigManager.General.Login);
            payload.Append(':');
            payload.Append(':');
            payload.Append(':');
            payload.Append(ProgramCore.ConfigManager.General.PasswordEncrypted);
            // Posting queues the restart on the UI thread so that it runs after this handler has
            // finished.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ProgramCore.RestartApplication(new List<string> { payload.ToString() }));
        }
    }

    private async Task ActivateLayoutSettingsAsync(bool restore)
    {
        var window = this.FindAncestorOfType<Window>();
        if (window is null) return;

        try
        {
            var layoutFileType = new FilePickerFileType(ProgramCore.Localizer["LayoutFileFilterTitle"])
            {
                Patterns = [LayoutFilePattern]
            };

            FilePickerOpenOptions openOptions = new()
            {
                Title = ProgramCore.Localizer["LoadLayoutDialogTitle"],
                FileTypeFilter = [layoutFileType],
                AllowMultiple = false
            };

            // Restore mode changes only the suggested start folder; the picker and the load step
            // are the same as for a plain load.
            if (restore)
            {
                // If resolving the start folder fails, the error is logged and the picker still
                // opens at its default location.
                try
                {
                    var savingPath = ProgramCore.SavingManager.SettingsPath;
                    var autosavePath = System.IO.Path.Combine(savingPath, "Autosave");
                    var autosaveExists = System.IO.Directory.Exists(autosavePath);
                    // When SettingsPath\\Autosave exists the dialog starts there, otherwise it
                    // starts in SettingsPath itself.
                    var fileInitialPath = autosaveExists ? autosavePath : savingPath;
                    openOptions.SuggestedStartLocation = await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(fileInitialPath)).ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    ProgramCore.LogManager.Logging(AppNotification.SaveLoadDialogException, exception);
                }
            }

            var files = await window.StorageProvider.OpenFilePickerAsync(openOptions).ConfigureAwait(true);
            // With AllowMultiple off, only the first file is loaded; a cancelled dialog gives an
            // empty list, so nothing is loaded.
            if (files is { Count: > 0 }) ConfigurationFile.LoadConfiguration(files[0].Path.LocalPath);
        }
        catch (Exception exception)
        {
            ProgramCore.LogManager.Logging(AppNotification.SaveLoadDialogException, exception);
        }
    }
}
