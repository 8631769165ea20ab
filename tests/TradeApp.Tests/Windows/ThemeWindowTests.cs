using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using TradeApp.Core;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.ViewModels.Controls.VChart.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows;
using TradeApp.Windows.ChartNew;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.Windows.DOM;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The DOM theme window (job 27) as the settings' general page opens it from its DOM theme list:
/// a new theme starts from the active theme's colours, edits show at once, closing keeps it in the
/// list, and the list's remove asks first and removes it.
/// </summary>
public sealed class ThemeWindowTests
{
    [AvaloniaFact]
    public async Task The_general_pages_new_dom_theme_opens_with_the_themes_colours_and_is_kept_then_removed()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        // The DOM theme setting is global and the editor switches it to Custom, so it is read here
        // and put back in finally.
        var theme = ProgramCore.ConfigManager.General.DOMTheme;
        try
        {
            SettingsWindow.ShowInstance(null, owner, 0);
            var settings = SettingsWindow.Instance!;
            settings.TabSettings.SelectedItem = settings.GeneralTabItem;
            // Lets the general tab's content be built before its descendants are searched.
            Dispatcher.UIThread.RunJobs();
            var general = settings.GeneralSettingsControl;
            var open = general.GetVisualDescendants().OfType<Button>().First(button => button.Name == "DOMThemesBtn");
            HeadlessSetup.Click(open);
            var themes = general.DOMThemesFlyout;
            // Read before the new theme is created, since the editor is expected to start from
            // these colours.
            var active = DomViewModel.DefaultSettings;

            HeadlessSetup.Click(themes.CreateNewBtn);
            // The theme window opens as a window owned by the settings window and may appear on a
            // later pass, so the test polls for it.
            var window = await HeadlessSetup.UntilAsync(() => settings.OwnedWindows.OfType<DOMThemeWindow>().FirstOrDefault());
            var editor = Assert.IsType<DOMThemeWindowViewModel>(window.DataContext);
            Assert.Equal(active.AreaBackColor, editor.Background);
            Assert.Equal(active.QuotesScaleBidBackColor, editor.Bids);
            // The DOMs draw the theme being edited while the window is open.
            Assert.Equal(DOMThemeType.Custom, ProgramCore.ConfigManager.General.DOMTheme);
            // The edit is expected in DomViewModel.DefaultSettings straight away, without a save.
            editor.Background = Colors.Orange;
            Assert.Equal(Colors.Orange, DomViewModel.DefaultSettings.AreaBackColor);

            // Cancel closes the window, but the new theme must still be saved exactly once under
            // the editor's title.
            HeadlessSetup.Click(window.CancelBtn);
            var created = Assert.Single(DomViewModel.UserThemes, saved => saved.Title == editor.Title);

            // Reopened so the list realizes a container for the saved theme.
            HeadlessSetup.Click(open);
            var remove = themes.UserThemesList.GetRealizedContainers().SelectMany(item => item.GetVisualDescendants()).OfType<Button>()
                .First(button => button.Name == "RemoveBtn" && button.DataContext == created);
            HeadlessSetup.Click(remove);
            var confirmation = await HeadlessSetup.UntilAsync(() => settings.OwnedWindows.OfType<MessageBox>().FirstOrDefault());
            HeadlessSetup.Click(confirmation.YesButton);
            // The wait ends when the lambda gives a non-null value: null while the theme is still
            // listed, the theme once it is gone.
            await HeadlessSetup.UntilAsync(() => DomViewModel.UserThemes.Contains(created) ? null : created);
            settings.Close();
        }
        finally
        {
            // Runs even when an assertion fails, since the editor left the setting at Custom.
            ProgramCore.ConfigManager.General.DOMTheme = theme;
            owner.Close();
        }
    }

    /// <summary>Restore defaults on a saved DOM theme edited while a built-in theme is active puts the
    /// theme in the list back as it was.</summary>
    [AvaloniaFact]
    public async Task Restoring_defaults_on_a_saved_dom_theme_under_a_built_in_theme_undoes_the_edits()
    {
        await HeadlessSetup.SignInAsync();
        var theme = ProgramCore.ConfigManager.General.DOMTheme;
        var active = DomViewModel.DefaultSettings;
        // A black-backed clone of the active theme serves as the saved theme. Its title marks it
        // for cleanup.
        var saved = (VisualSettings)active.Clone();
        saved.Title = "Restored";
        saved.AreaBackColor = Colors.Black;
        DomViewModel.UserThemes.Add(saved);
        // With a built-in theme active, the saved theme is edited without being the one the DOMs
        // draw.
        ProgramCore.ConfigManager.General.DOMTheme = DOMThemeType.Obsidian;
        try
        {
            var editor = new DOMThemeWindowViewModel(saved, false);
            editor.Background = Colors.Orange;
            // After the orange edit, this must leave the listed theme black and the built-in theme
            // still selected.
            editor.RestoreDefaults();

            Assert.Equal(Colors.Black, Assert.Single(DomViewModel.UserThemes, x => x.Title == "Restored").AreaBackColor);
            Assert.Equal(DOMThemeType.Obsidian, ProgramCore.ConfigManager.General.DOMTheme);
        }
        finally
        {
            // Collected into a list first, so the collection is not changed while it is being
            // enumerated.
            DomViewModel.UserThemes.RemoveAll(DomViewModel.UserThemes.Where(x => x.Title == "Restored").ToList());
            // DefaultSettings is restored along with the setting, so later tests start from the
            // same theme.
            DomViewModel.DefaultSettings = active;
            ProgramCore.ConfigManager.General.DOMTheme = theme;
        }
    }

    /// <summary>The chart theme list's "new" opens the chart theme window (its code-built markup
    /// asks the localizer's and the configuration's extensions without a service provider); its
    /// colour pickers are drawn, and a colour chosen in one goes into the theme the charts draw.</summary>
    [AvaloniaFact]
    public async Task The_general_pages_new_chart_theme_opens_the_chart_theme_window()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        try
        {
            SettingsWindow.ShowInstance(null, owner, 0);
            var settings = SettingsWindow.Instance!;
            settings.TabSettings.SelectedItem = settings.GeneralTabItem;
            Dispatcher.UIThread.RunJobs();
            var general = settings.GeneralSettingsControl;
            HeadlessSetup.Click(general.GetVisualDescendants().OfType<Button>().First(button => button.Name == "VChartThemesBtn"));
            HeadlessSetup.Click(general.VChartThemesFlyout.CreateNewBtn);

            var window = await HeadlessSetup.UntilAsync(() => settings.OwnedWindows.OfType<VChartThemeWindow>().FirstOrDefault());
            Assert.Equal("DOMThemeWindowCaption", window.Title);
            // The first colour picker in the window is taken as the background picker.
            var background = window.GetVisualDescendants().OfType<ColorPicker>().First();
            var dropDown = background.GetVisualDescendants().OfType<DropDownButton>().Single();
            HeadlessSetup.Click(dropDown);
            // An open flyout shows that the picker's drop-down part is built and working.
            Assert.True(dropDown.Flyout!.IsOpen);
            background.Color = Colors.Orange;
            // Colors.Orange is #FFA500, so the chart theme holds red 255, green 165, blue 0 at
            // full alpha.
            Assert.Equal(new SKColor(0xFF, 0xA5, 0x00), ThemeSettings.Instance.Global.BackColor);
            HeadlessSetup.Click(window.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "CancelBtn"));
            settings.Close();
        }
        finally
        {
            owner.Close();
        }
    }

    /// <summary>Cancelling the chart theme window on a saved theme, opened while a built-in chart
    /// theme is active, leaves the saved theme as it was.</summary>
    [AvaloniaFact]
    public async Task Cancelling_an_edited_chart_theme_keeps_its_colours()
    {
        await HeadlessSetup.SignInAsync();
        var theme = ProgramCore.ConfigManager.General.VChartTheme;
        var instance = ThemeSettings.Instance;
        // A clone of the current chart theme, titled for cleanup. Its background is read before
        // the edit so it can be compared after RestoreDefaults.
        var saved = (ThemeSettings)instance.Clone();
        saved.Title = "Cancelled edit";
        var back = saved.Global.BackColor;
        ChartViewModelNew.UserThemes!.Add(saved);
        try
        {
            // With a built-in theme active, the saved theme is not the one the charts draw.
            ProgramCore.ConfigManager.General.VChartTheme = VChartThemeType.Asphalt;
            var editor = new VChartThemeWindowViewModel(saved, false);
            editor.BackColor = Colors.Orange;
            editor.RestoreDefaults();

            Assert.Equal(back, Assert.Single(ChartViewModelNew.UserThemes, t => t.Title == "Cancelled edit").Global.BackColor);
        }
        finally
        {
            // Copied with ToList first, so removing items does not change the sequence being
            // walked.
            foreach (var t in ChartViewModelNew.UserThemes.Where(t => t.Title == "Cancelled edit").ToList())
                ChartViewModelNew.UserThemes.Remove(t);
            // The chart theme instance and setting are put back for later tests.
            ThemeSettings.Instance = instance;
            ProgramCore.ConfigManager.General.VChartTheme = theme;
        }
    }

    /// <summary>A DOM theme's export button sits inside the theme's own button: exporting leaves the
    /// active theme alone.</summary>
    [AvaloniaFact]
    public async Task Exporting_a_dom_theme_does_not_apply_it()
    {
        await HeadlessSetup.SignInAsync();
        var owner = new Window();
        owner.Show();
        var theme = ProgramCore.ConfigManager.General.DOMTheme;
        var active = DomViewModel.DefaultSettings;
        var other = (VisualSettings)active.Clone();
        other.Title = "Exported";
        DomViewModel.UserThemes.Add(other);
        try
        {
            SettingsWindow.ShowInstance(null, owner, 0);
            var settings = SettingsWindow.Instance!;
            settings.TabSettings.SelectedItem = settings.GeneralTabItem;
            Dispatcher.UIThread.RunJobs();
            var general = settings.GeneralSettingsControl;
            HeadlessSetup.Click(general.GetVisualDescendants().OfType<Button>().First(button => button.Name == "DOMThemesBtn"));
            // Calling OnOpen and running the jobs realizes a list container for the added theme.
            general.DOMThemesFlyout.OnOpen();
            Dispatcher.UIThread.RunJobs();
            var export = general.DOMThemesFlyout.UserThemesList.GetRealizedContainers().SelectMany(item => item.GetVisualDescendants()).OfType<Button>()
                .First(button => button.Name == "ExportBtn" && button.DataContext == other);
            HeadlessSetup.Click(export);

            // Same, not Equal: the exported theme is a clone with equal colours, so only an
            // identity check shows it was not applied.
            Assert.Same(active, DomViewModel.DefaultSettings);
            Assert.Equal(theme, ProgramCore.ConfigManager.General.DOMTheme);
            settings.Close();
        }
        finally
        {
            DomViewModel.UserThemes.Remove(other);
            DomViewModel.DefaultSettings = active;
            ProgramCore.ConfigManager.General.DOMTheme = theme;
            owner.Close();
        }
    }
}
