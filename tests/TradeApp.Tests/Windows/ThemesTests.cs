using System.Reflection;
using Braroro.Utils;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using TradeApp.Controls.Docking;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Controls.DOM.Settings;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.Windows.ChartNew.Settings;

namespace TradeApp.Tests.Windows;

/// <summary>
/// The application, DOM and chart themes (job 27): App.axaml's theme dictionaries (the headless
/// application is the program's App) as ThemesManager, ColorsUtility, the DOM and chart themes,
/// ThemeWindow and the views read them.
/// </summary>
public sealed class ThemesTests
{
    [AvaloniaFact]
    public void Each_app_theme_loads_its_colours_and_a_view_finds_its_brush()
    {
        // A signed-in user's choice (before the user's data loads, the crypto start keeps Asphalt).
        var userDataLoaded = typeof(ProgramCore).GetProperty(nameof(ProgramCore.IsUserDataLoaded), BindingFlags.NonPublic | BindingFlags.Static)!;
        var wasLoaded = ProgramCore.IsUserDataLoaded;
        userDataLoaded.SetValue(null, true);
        var view = new EmptyDocumentControl();
        var window = new Window { Content = view };
        window.Show();

        foreach (var theme in Enum.GetValues<ThemeType>())
        {
            ProgramCore.ConfigManager.General.Theme = theme;

            var variant = ConfigManager.GetAvaloniaTheme(theme);
            var resources = ThemesManager.GetResources(theme)!;
            Assert.Equal(variant, Application.Current!.ActualThemeVariant);
            Assert.True(resources.TryGetResource("text_green_brush", variant, out var green));
            Assert.Same(green, ColorsUtility.PositiveValueBrush);
            Assert.Equal((Color)resources.TryGetResourceOrNull("main_header_bg", variant)!, ColorsUtility.GetColor("main_header_bg"));

            Assert.True(resources.TryGetResource("text_03_brush", variant, out var text03));
            // The view's buttons take their text brush by this key ({DynamicResource text_03_brush}).
            Assert.True(view.TryFindResource("text_03_brush", view.ActualThemeVariant, out var viewText03));
            Assert.Same(text03, viewText03);
        }

        Assert.NotEqual(ThemesManager.GetResources(ThemeType.Light)!.TryGetResourceOrNull("main_bg", ThemeVariant.Light),
            ThemesManager.GetResources(ThemeType.Asphalt)!.TryGetResourceOrNull("main_bg", ThemeVariants.Asphalt));
        window.Close();
        // An earlier test's sign-in stays (the later tests' main windows enable their menus by it).
        userDataLoaded.SetValue(null, wasLoaded);
    }

    [AvaloniaFact]
    public void The_dom_and_chart_themes_find_every_colour_they_cast()
    {
        foreach (var theme in Enum.GetValues<DOMThemeType>().Where(theme => theme != DOMThemeType.Custom))
        {
            ProgramCore.ConfigManager.General.DOMTheme = theme;
            Assert.Equal(theme, DomViewModel.DefaultSettings.InterfaceTheme);
        }

        ProgramCore.ConfigManager.Chart.TradingViewCharts = false;
        foreach (var theme in Enum.GetValues<VChartThemeType>().Where(theme => theme != VChartThemeType.Custom))
        {
            ProgramCore.ConfigManager.General.VChartTheme = theme;
            Assert.Equal(theme.GetDescription(), ThemeSettings.Instance.Title);
        }
    }

    [AvaloniaFact]
    public void The_theme_window_reads_and_writes_every_colour_it_exports_by_its_own_name()
    {
        var viewModel = new ThemeWindowViewModel();
        var colours = typeof(ThemeWindowViewModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.PropertyType == typeof(Color)).ToList();

        // A colour the theme lacks reads black (and exports black).
        Assert.Equal(31, colours.Count);
        Assert.All(colours, property => Assert.NotEqual(Colors.Black, (Color)property.GetValue(viewModel)!));

        // An imported colour lands in the Obsidian theme, where the views' brushes find it.
        var primary = viewModel.primary;
        viewModel.primary = Colors.Orange;
        Assert.Equal(Colors.Orange, ThemesManager.GetResources(ThemeType.Obsidian)!.TryGetResourceOrNull("primary", ThemeVariants.Obsidian));
        viewModel.primary = primary;
    }

    /// <summary>A theme file chosen in the theme window's import sets its colours on the UI thread,
    /// where the views that draw with them are told of the change.</summary>
    [AvaloniaFact]
    public async Task The_theme_window_imports_a_files_colours_on_the_ui_thread()
    {
        await HeadlessSetup.SignInAsync();
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "primary=#ffffa500");
        var window = ProgramCore.DockingManager.CreateStartWindow()!;
        ((Window)window.Host!).Activate();
        // The active window's file picker gives the file.
        var host = ProgramCore.DockingManager.ActiveWindow!.MainWindow;
        var storage = typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var provider = storage.GetValue(host);
        storage.SetValue(host, Picker.Create<IStorageProvider>(file));
        var viewModel = new ThemeWindowViewModel();
        var primary = viewModel.primary;
        var offThread = false;
        EventHandler<ResourcesChangedEventArgs> changed = (_, _) => offThread |= !Dispatcher.UIThread.CheckAccess();
        Application.Current!.ResourcesChanged += changed;
        try
        {
            viewModel.ImportColorsAsync();
            await HeadlessSetup.UntilAsync(() => viewModel.primary == Colors.Orange ? file : null);
            Assert.False(offThread);
        }
        finally
        {
            Application.Current.ResourcesChanged -= changed;
            viewModel.primary = primary;
            storage.SetValue(host, provider);
            ProgramCore.DockingManager.GetFactory().RemoveWindow(window);
            File.Delete(file);
        }
    }

    /// <summary>A file picker that picks the one file it holds (the proxy plays both the picker and the file).</summary>
    public class Picker : DispatchProxy
    {
        private string file = "";

        internal static T Create<T>(string file)
        {
            var proxy = Create<T, Picker>();
            ((Picker)(object)proxy!).file = file;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Create<IStorageFile>(file)]),
            "get_Path" => new Uri(file),
            _ => null,
        };
    }
}

internal static class ResourceExtensions
{
    internal static object? TryGetResourceOrNull(this IThemeVariantProvider provider, string key, ThemeVariant variant)
        => provider.TryGetResource(key, variant, out var value) ? value : null;
}
