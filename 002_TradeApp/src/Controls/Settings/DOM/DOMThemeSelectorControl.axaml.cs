/*
 * Lets the user pick, create, edit, import, export and remove DOM themes. The four built-in
 * buttons write their enum value into the general configuration. A custom item instead replaces
 * the shared default settings on DomViewModel and sets the theme type to Custom. Import, export
 * and removal only post messages through the bus service to the docking manager, passing the
 * settings window, picker options, view model or this control along. Create and edit open a modal
 * theme window over the settings window and refresh the view model once it closes.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace TradeApp.Controls.Settings.DOM;

public partial class DOMThemeSelectorControl : UserControl
{
    #region Events

    /// <summary>
    /// Raised after any theme is chosen, after import is requested, and at the start of create or
    /// edit; export and remove do not raise it.
    /// </summary>
    public event EventHandler? OnClose;

    #endregion


    #region Attributes

    /// <summary>
    /// While true, clicks on custom theme items are ignored, so a click made during removal does
    /// not also apply that theme.
    /// </summary>
    internal bool IsRemoving { get; set; }
    /// <summary>
    /// Null if DataContext is replaced by another type, which is why every use of it is
    /// null-conditional.
    /// </summary>
    private TradeApp.ViewModels.Controls.Settings.DOMThemeSelectorViewModel? ViewModel => DataContext as TradeApp.ViewModels.Controls.Settings.DOMThemeSelectorViewModel;

    #endregion


    #region Constructor

    public DOMThemeSelectorControl()
    {
        InitializeComponent();

        DataContext = new TradeApp.ViewModels.Controls.Settings.DOMThemeSelectorViewModel();
    }

    #endregion


    #region Public methods

    /// <summary>
    /// Refreshes the view model's selection, then moves focus to the button matching the stored
    /// built-in theme; for Custom, none of the four buttons gets focus.
    /// </summary>
    internal void OnOpen()
    {
        ViewModel?.UpdateSelectedItem();
        if (TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme == TradeApp.Models.Configuration.App.Enums.DOMThemeType.Light)
            LightThemeBtn.Focus();
        else if (TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme == TradeApp.Models.Configuration.App.Enums.DOMThemeType.Obsidian)
            ObsidianThemeBtn.Focus();
        else if (TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme == TradeApp.Models.Configuration.App.Enums.DOMThemeType.Graphite)
            GraphiteThemeBtn.Focus();
        else if (TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme == TradeApp.Models.Configuration.App.Enums.DOMThemeType.Asphalt)
            AsphaltThemeBtn.Focus();
    }

    #endregion


    #region Event handlers

    private void ObsidianThemeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme = TradeApp.Models.Configuration.App.Enums.DOMThemeType.Obsidian;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void LightThemeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme = TradeApp.Models.Configuration.App.Enums.DOMThemeType.Light;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void GraphiteThemeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme = TradeApp.Models.Configuration.App.Enums.DOMThemeType.Graphite;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void AsphaltThemeBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme = TradeApp.Models.Configuration.App.Enums.DOMThemeType.Asphalt;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void CreateNewBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // A new theme starts from a copy source equal to the current default settings, with
        // isNewTheme set so the window treats it as new.
        EditTheme(TradeApp.ViewModels.Docking.Documents.DomViewModel.DefaultSettings, isNewTheme: true);
    }

    private void ImportBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        var settingWin = TradeApp.Windows.SettingsWindow.Instance;
        if (settingWin == null)
            return;

        // Both import and export restrict the picker to the *.vtd pattern under a localized title.
        var patterns = new FilePickerFileType(TradeApp.Core.ProgramCore.Localizer["DOMThemeFileFilterTitle"])
        {
            Patterns = new List<string> { "*.vtd" }
        };
        var dialogSettings = new FilePickerOpenOptions
        {
            Title = TradeApp.Core.ProgramCore.Localizer["ImportDOMThemeDialogTitle"],
            FileTypeFilter = new List<FilePickerFileType> { patterns },
            AllowMultiple = true
        };

        var dockingManager = TradeApp.Core.ProgramCore.DockingManager.ActiveWindow;
        // No file is read here: the message carries the window, the multi-select open options and
        // the view model, and its handler does the import.
        TradeApp.Core.ProgramCore.BusService.SendMessage(dockingManager, TradeApp.Core.ProgramCore.DockingManager, new TradeApp.Core.Bus.GeneralMessages.ImportDOMThemeMessage(settingWin, dialogSettings, ViewModel));
        
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    private void ExportBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        e.Handled = true;
        var settingWin = TradeApp.Windows.SettingsWindow.Instance;
        if (settingWin == null)
            return;
        
        // The button's DataContext is the theme item it belongs to; anything other than
        // VisualSettings means there is nothing to export.
        if ((sender as Button)!.DataContext is not TradeApp.Models.Configuration.DOM.VisualSettings settings)
            return;

        var patterns = new FilePickerFileType(TradeApp.Core.ProgramCore.Localizer["DOMThemeFileFilterTitle"])
        {
            Patterns = new List<string> { "*.vtd" }
        };
        // The theme title is offered as the file name, and DefaultExtension lets the picker add
        // ".vtd", so a title "Night" suggests "Night.vtd".
        var dialogSettings = new FilePickerSaveOptions
        {
            SuggestedFileName = settings.Title,
            Title = TradeApp.Core.ProgramCore.Localizer["ExportDOMThemeDialogTitle"],
            DefaultExtension = "vtd",
            FileTypeChoices = new List<FilePickerFileType> { patterns }
        };

        var dockingManager = TradeApp.Core.ProgramCore.DockingManager.ActiveWindow;
        TradeApp.Core.ProgramCore.BusService.SendMessage(dockingManager, TradeApp.Core.ProgramCore.DockingManager, new TradeApp.Core.Bus.GeneralMessages.ExportDOMThemeMessage(settingWin, dialogSettings, settings));
    }

    private void EditBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        e.Handled = true;
        // A null result is passed on; EditTheme then closes the selector and returns without
        // opening a window.
        var settings = (sender as Button)!.DataContext as TradeApp.Models.Configuration.DOM.VisualSettings;
        EditTheme(settings, isNewTheme: false); 
    }

    private void RemoveBtn_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button sits inside the theme's own button: its click is not also that theme's choice.
        e.Handled = true;
        var settings = (sender as Button)!.DataContext as TradeApp.Models.Configuration.DOM.VisualSettings;
        if (settings == null)
            return;
        
        var dockingManager = TradeApp.Core.ProgramCore.DockingManager.ActiveWindow;
        // This control goes with the theme in the message.
        TradeApp.Core.ProgramCore.BusService.SendMessage(dockingManager, TradeApp.Core.ProgramCore.DockingManager, new TradeApp.Core.Bus.GeneralMessages.RemoveDOMThemeMessage(this, settings));
    }
    
    #endregion


    #region Private methods

    /// <summary>
    /// Raises OnClose before its checks, so the selector closes even when no window opens. It
    /// awaits the modal window and only then refreshes the theme title, list visibility and
    /// selection, so they reflect any changes made there.
    /// </summary>
    private async void EditTheme(TradeApp.Models.Configuration.DOM.VisualSettings? settings, bool isNewTheme)
    {
        OnClose?.Invoke(this, EventArgs.Empty);
        if (settings == null || TradeApp.Windows.SettingsWindow.Instance == null)
            return;
        
        await new TradeApp.Windows.DOM.DOMThemeWindow(settings, isNewTheme).ShowDialog(TradeApp.Windows.SettingsWindow.Instance);

        TradeApp.Core.ProgramCore.ConfigManager.General.UpdateDOMThemeTitle();
        ViewModel?.UpdateListVisibility();
        ViewModel?.UpdateSelectedItem();
    }

    private void ItemThemeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (IsRemoving)
            return;

        var settings = (sender as Button)?.DataContext as TradeApp.Models.Configuration.DOM.VisualSettings;
        if (settings == null)
            return;

        // Applying a custom item means replacing the static default settings and marking the type
        // Custom. Without the Custom value, the stored type would still name a built-in theme.
        TradeApp.ViewModels.Docking.Documents.DomViewModel.DefaultSettings = settings;
        TradeApp.Core.ProgramCore.ConfigManager.General.DOMTheme = TradeApp.Models.Configuration.App.Enums.DOMThemeType.Custom;
        OnClose?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
