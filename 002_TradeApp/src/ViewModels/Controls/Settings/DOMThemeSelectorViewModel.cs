/*
 * Shows the DOM's user themes and its current default theme to a settings view. Both are read live
 * from DomViewModel and not stored here, so change notifications are raised by hand after any
 * edit. Removing a theme takes it out of the shared list. If the removed theme was the active one,
 * the DOM theme is reset to match the app theme.
 */
using Avalonia.Collections;
using ReactiveUI;
using System;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.ViewModels.Controls.Settings;

internal sealed class DOMThemeSelectorViewModel : ViewModelBase
{
    public AvaloniaList<VisualSettings> UserThemes => DomViewModel.UserThemes;
    public bool IsListVisible => UserThemes.Count > 0;
    public VisualSettings SelectedUserTheme => DomViewModel.DefaultSettings;

    public DOMThemeSelectorViewModel()
    {        
        UpdateListVisibility();
    }

    internal void UpdateListVisibility()
    {
        RaisePropertyChanged(nameof(IsListVisible));
        RaisePropertyChanged(nameof(UserThemes));
    }

    internal void UpdateSelectedItem()
    {
        RaisePropertyChanged(nameof(SelectedUserTheme));
    }

    internal void RemoveTheme(VisualSettings selectedTheme)
    {
        DomViewModel.UserThemes.Remove(selectedTheme);

        // Titles are compared ordinally, so two titles that differ only in letter case count as
        // different themes.
        if(string.Equals(DomViewModel.DefaultSettings.Title, selectedTheme.Title, StringComparison.Ordinal))
        {
            // For example, the app theme Graphite gives the DOM theme Graphite; any app theme not
            // listed falls back to Obsidian.
            ProgramCore.ConfigManager.General.DOMTheme = 
                ProgramCore.ConfigManager.General.Theme switch
                {
                    ThemeType.Light => DOMThemeType.Light,
                    ThemeType.Asphalt => DOMThemeType.Asphalt,
                    ThemeType.Graphite => DOMThemeType.Graphite,
                    _ => DOMThemeType.Obsidian
                };
        }        

        // Both notifications are raised after the removal, so bindings reread the list's count and
        // the current default theme.
        UpdateListVisibility();
        UpdateSelectedItem();
    }
}
