using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;
using TradeApp.Core;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TradeApp.Tests.Windows.HeadlessSetup))]
// The program keeps its state in static cores (ProgramCore, TradingCore, their configuration), which
// tests of different classes set up: they run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TradeApp.Tests.Windows;

/// <summary>
/// The UI tests run in the program's own application (App: its resources, theme and ReactiveUI),
/// on the headless platform, with the product profile the program starts with and its data folder
/// in a temporary directory.
/// </summary>
public static class HeadlessSetup
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tradeapp-tests").FullName);
        if (!ProductContext.IsInitialized)
            ProductContext.Initialize();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });
    }

    /// <summary>The account's own data folder, as sign-in selects it before any window opens.</summary>
    internal static void SignIn() =>
        ProgramCore.SavingManager.CryptoProfile.Select("tests@example.invalid", AppAuthorizationServerType.Prod);
}
