/*
 * Shows the chart theme choices: four built-in themes and a list of user themes, with buttons to
 * create, import, export, edit and remove themes. Choosing a theme writes
 * ProgramCore.ConfigManager.General.VChartTheme and raises OnClose. Import, export and removal are
 * not done here; each is sent as a bus message to the docking manager. Creating or editing opens a
 * modal editor owned by SettingsWindow.Instance, and the view model is refreshed once that editor
 * closes. OnOpen should be called each time the selector is shown, so that the selection and focus
 * match the stored theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using TradeApp.Core;
using TradeApp.Core.Bus.GeneralMessages;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Controls.Settings;
using TradeApp.Windows;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Settings;

namespace TradeApp.Controls.Settings.VChart;

public partial class VChartThemeSelectorControl : UserControl
{
    /// <summary>
    /// While this is true, UserThemesList_OnSelectionChanged returns at once, so a click on a user
    /// theme does not make it current. Nothing in this class sets it.
    /// </summary>
    internal bool IsRemoving { get; set; }
    /// <summary>
    /// This is null if DataContext holds anything else; every use goes through ?., so calls then do
    /// nothing.
    /// </summary>
    private VChartThemeSelectorViewModel? ViewModel => DataContext as VChartThemeSelectorViewModel;

    public event EventHandler? OnClose;

    public VChartThemeSelectorControl()
    {
        InitializeComponent();
        // The control builds its own view model, so ViewModel stays non-null unless a parent
        // replaces DataContext.
        DataContext = new VChartThemeSelectorViewModel();
    }

    /// <summary>
    /// Refreshes the selection, then focuses the built-in button that matches the stored theme;
    /// Custom matches no case, so no button gets focus.
    /// </summary>
    internal void OnOpen()
    {
        ViewModel?.UpdateSelectedItem();

        switch (ProgramCore.ConfigManager.General.VChartTheme)
        {
            case VChartThemeType.Light:
                LightThemeBtn.Focus();
                break;
            case VChartThemeType.Obsidian:
                ObsidianThemeBtn.Focus();
                break;
            case VChartThemeType.Graphite:
                GraphiteThemeBtn.Focus();
                break;
            case VChartThemeType.Asphalt:
                AsphaltThemeBtn.Focus();
                break;
        }
    }

    private void Obsidian_Click(object? sender, RoutedEventArgs a1)
    {
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Obsidian;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void LightTheme_Click(object? sender, RoutedEventArgs a1)
    {
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Light;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void Graphite_Click(object? sender, RoutedEventArgs a1)
    {
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Graphite;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void Asphalt_Click(object? sender, RoutedEventArgs a1)
    {
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Asphalt;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void CreateThemeBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        // Uses the current ThemeSettings.Instance as the starting point; if it is null, no editor
        // opens, but OnClose still fires.
        OpenVChartThemeWindow(ThemeSettings.Instance, true);
    }

    private void ImportBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        var win = SettingsWindow.Instance;
        if (win == null)
        {
            // Without the settings window the file picker has no owner, so nothing is sent and the
            // selector stays open.
            return;
        }

        var fileType = new FilePickerFileType(ProgramCore.Localizer["VChartThemeFileFilterTitle"])
        {
            Patterns = new[] { "*.vts" }
        };

        var options = new FilePickerOpenOptions
        {
            Title = ProgramCore.Localizer["ImportVChartThemeDialogTitle"],
            FileTypeFilter = [fileType],
            AllowMultiple = true
        };

        var activeWindow = ProgramCore.DockingManager.ActiveWindow;
        // The view model goes with the message, so the receiver can reach the theme list after
        // importing.
        ProgramCore.BusService.SendMessage(activeWindow, ProgramCore.DockingManager, new ImportVChartThemeMessage(win, options, ViewModel));
        // Closes at once, without waiting for the import to finish.
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void ExportBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        a.Handled = true;
        var win = SettingsWindow.Instance;
        if (win == null)
        {
            return;
        }

        var theme = (sender as Button)?.DataContext as ThemeSettings;
        if (theme == null)
        {
            return;
        }

        var fileType = new FilePickerFileType(ProgramCore.Localizer["VChartThemeFileFilterTitle"])
        {
            Patterns = new[] { "*.vts" }
        };

        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = theme.Title,
            Title = ProgramCore.Localizer["ExportVChartThemeDialogTitle"],
            DefaultExtension = "vts",
            FileTypeChoices = [fileType]
        };

        var activeWindow = ProgramCore.DockingManager.ActiveWindow;
        // Unlike import, no OnClose is raised, so the selector stays open after an export.
        ProgramCore.BusService.SendMessage(activeWindow, ProgramCore.DockingManager, new ExportVChartThemeMessage(win, options, theme));
    }

    private void EditBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        a.Handled = true;
        var theme = (sender as Button)?.DataContext as ThemeSettings;
        // The theme may be null here; OpenVChartThemeWindow then only closes the selector.
        OpenVChartThemeWindow(theme, false);
    }

    private void RemoveBtn_OnClick(object? sender, RoutedEventArgs a)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        a.Handled = true;
        var theme = (sender as Button)?.DataContext as ThemeSettings;
        if (theme == null)
        {
            return;
        }

        var activeWindow = ProgramCore.DockingManager.ActiveWindow;
        // The message carries this control and the theme, not the view model.
        ProgramCore.BusService.SendMessage(activeWindow, ProgramCore.DockingManager, new RemoveVChartThemeMessage(this, theme));
    }

    /// <summary>
    /// The selector closes before the editor opens. After the modal dialog returns, the theme title
    /// is updated first, then list visibility and selection are refreshed.
    /// </summary>
    private async void OpenVChartThemeWindow(ThemeSettings? settings, bool isNewTheme)
    {
        OnClose?.Invoke(this, EventArgs.Empty);

        if (settings != null && SettingsWindow.Instance != null)
        {
            await new VChartThemeWindow(settings, isNewTheme).ShowDialog(SettingsWindow.Instance);
            ProgramCore.ConfigManager.General.UpdateVChartThemeTitle();
            ViewModel?.UpdateListVisibility();
            ViewModel?.UpdateSelectedItem();
        }
    }

    /// <summary>
    /// Despite its name, this handler reads its sender as a Button: clicking a user theme's button
    /// makes that theme current.
    /// </summary>
    private void UserThemesList_OnSelectionChanged(object? sender, RoutedEventArgs e)
    {
        if (IsRemoving)
        {
            return;
        }

        var theme = (sender as Button)?.DataContext as ThemeSettings;
        if (theme == null)
        {
            return;
        }

        // The chosen theme is stored before the type switches to Custom.
        ThemeSettings.Instance = theme;
        ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Custom;
        OnClose?.Invoke(this, EventArgs.Empty);
    }
}
