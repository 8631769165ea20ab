using Avalonia;
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using TradeApp.Controls.Render;
using TradeApp.Core;
using TradeApp.Core.Product;
using TradeApp.TradingSystem;

namespace TradeApp;

/// <summary>
/// Starts the terminal: the product mode and the splash, then the Avalonia
/// application (App) with the classic desktop lifetime, whose OnFrameworkInitializationCompleted
/// signs in and opens the workspace (TradingCore starts itself, from its static constructor, on first use).
/// </summary>
internal static class AppGlobal
{
    /// <param name="profileName"> The start-up profile Program asks for ("default"). </param>
    internal static void StartWithShowLoginWindow(string profileName)
    {
        ProductContext.Initialize();
        SplashProcessor.LaunchSplash();

        // App switches to OnLastWindowClose once the main window exists, so closing the sign-in
        // or update window before that does not end the program.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime([], ShutdownMode.OnExplicitShutdown);
    }

    internal static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUI(_ => { })
            .LogToTrace();

        // The render settings RenderTuning reads from the environment.
        if (RenderTuning.VideoMode is { } videoMode)
            builder = builder.With(new Win32PlatformOptions { RenderingMode = [videoMode] });
        if (RenderTuning.X11RenderingModes.Length > 0)
            builder = builder.With(new X11PlatformOptions { RenderingMode = RenderTuning.X11RenderingModes });

        return builder;
    }
}
