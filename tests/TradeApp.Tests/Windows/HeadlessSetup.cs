using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TradeApp.Tests.Windows.HeadlessSetup))]

namespace TradeApp.Tests.Windows;

/// <summary>The Avalonia application the UI tests run in, on the headless platform.</summary>
public sealed class HeadlessSetup : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessSetup>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
