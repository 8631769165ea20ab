using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration;
using TradeApp.Core.Logger;
using TradeApp.Core.Mocks;
using TradeApp.Core.Product;
using TradeApp.Core.UserNotifications;

namespace TradeApp.Tests.Windows;

/// <summary>
/// App.axaml loaded into an App object, whose resources, styles and data templates the headless
/// application (HeadlessSetup) borrows for one test; ProgramCore runs in its test mode.
/// </summary>
internal sealed class AppMarkup : IDisposable
{
    private readonly IResourceDictionary _ownResources;
    private readonly List<IStyle> _styles;
    private readonly List<Avalonia.Controls.Templates.IDataTemplate> _templates;

    private AppMarkup(App app)
    {
        var current = Application.Current!;
        _ownResources = current.Resources;
        var resources = app.Resources;
        app.Resources = new ResourceDictionary();
        current.Resources = resources;
        _styles = app.Styles.ToList();
        app.Styles.Clear();
        current.Styles.AddRange(_styles);
        _templates = app.DataTemplates.ToList();
        current.DataTemplates.AddRange(_templates);
    }

    internal static AppMarkup Lend()
    {
        ProgramCoreTestSwitch.IsTestMode = true;
        if (!ProductContext.IsInitialized)
            ProductContext.Initialize();
        if (ProgramCore.ConfigManager is null)
            ProgramCore.ConfigureForTesting(new SerilogManager(), new BusService(), new NotificationService(), new ConfigManager());

        var app = new App();
        app.Initialize();
        return new AppMarkup(app);
    }

    public void Dispose()
    {
        var current = Application.Current!;
        foreach (var style in _styles)
            current.Styles.Remove(style);
        foreach (var template in _templates)
            current.DataTemplates.Remove(template);
        current.Resources = _ownResources;
    }
}

internal static class ResourceExtensions
{
    internal static object? TryGetResourceOrNull(this IThemeVariantProvider provider, string key, ThemeVariant variant)
        => provider.TryGetResource(key, variant, out var value) ? value : null;
}
