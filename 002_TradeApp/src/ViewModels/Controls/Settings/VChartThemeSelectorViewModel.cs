/*
 * Exposes the shared user chart theme list and the current theme for selection, and removes
 * themes. If the removed theme is current by title, the chart theme falls back to match the app
 * theme. Callers raise refreshes via `UpdateListVisibility` and `UpdateSelectedItem`.
 */
namespace TradeApp.ViewModels.Controls.Settings;
using System;
using TradeApp.Core;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Settings;

internal sealed class VChartThemeSelectorViewModel : ViewModelBase
{
    public VChartThemeSelectorViewModel()
    {
        UpdateListVisibility();
    }

    /// <summary>
    /// Returns the shared `ChartViewModelNew.UserThemes` list itself, so changes made elsewhere
    /// reach the view only after `UpdateListVisibility` is called.
    /// </summary>
    public Avalonia.Collections.AvaloniaList<ThemeSettings> UserThemes => ChartViewModelNew.UserThemes;
    public bool IsListVisible => UserThemes.Count > 0;

    public ThemeSettings SelectedUserTheme
    {
        get => ThemeSettings.Instance;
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

    internal void RemoveTheme(ThemeSettings selectedTheme)
    {
        _ = ChartViewModelNew.UserThemes.Remove(selectedTheme);

        // Titles are compared ordinally, so a different instance with the same title also triggers
        // the fallback: Asphalt app theme gives Asphalt, any unlisted theme gives Obsidian.
        if (string.Equals(ThemeSettings.Instance.Title, selectedTheme.Title, StringComparison.Ordinal))
        {
            ProgramCore.ConfigManager.General.VChartTheme = ProgramCore.ConfigManager.General.Theme switch
            {
                ThemeType.Light => VChartThemeType.Light,
                ThemeType.Asphalt => VChartThemeType.Asphalt,
                ThemeType.Graphite => VChartThemeType.Graphite,
                _ => VChartThemeType.Obsidian,
            };
        }

        UpdateListVisibility();
        UpdateSelectedItem();
    }
}
