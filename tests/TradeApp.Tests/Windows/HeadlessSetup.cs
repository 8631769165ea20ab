using System.Net;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using ReactiveUI.Avalonia;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Product;
using TradeApp.Stubs.AccountServer;
using TradeApp.TradingSystem.Braroro;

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
    internal const string Login = "tests@example.invalid", Password = "pw";
    private static Task? accountServer;
    private static Task? signedIn;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tradeapp-tests").FullName);
        if (!ProductContext.IsInitialized)
            ProductContext.Initialize();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });
    }

    /// <summary>
    /// The start App makes before its windows open, once a process: sign-in (against the account
    /// server stand-in on a free port) and the account's data and services (LoadCryptoUserData).
    /// </summary>
    internal static Task SignInAsync() => signedIn ??= SignInOnceAsync();

    /// <summary>
    /// The account server stand-in of the whole test process, on a free port: the terminal reads
    /// TRADEAPP_ACCOUNT_SERVER once a process, so every test that signs in talks to this one.
    /// </summary>
    internal static Task StartAccountServerAsync() => accountServer ??= StartAccountServerOnceAsync();

    /// <summary>A click as a user's: refused while the button is disabled, then Click and the bound command.</summary>
    internal static void Click(Button button)
    {
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the UI thread's jobs until the condition holds (what the program posts from its message loops).</summary>
    internal static async Task<T> UntilAsync<T>(Func<T?> value) where T : class
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); ; await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            if (value() is { } result)
                return result;
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    /// <summary>
    /// Drops the layout a test saved (layout.db), so the next CreateStartWindow starts with a new
    /// workspace as on a first start.
    /// </summary>
    internal static void ForgetSavedLayout()
    {
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
            File.Delete(LayoutDBContext.DefaultFilePath + suffix);
    }

    private static async Task StartAccountServerOnceAsync()
    {
        var server = AccountServerApp.Build(new AccountServerOptions { Login = Login, Password = Password, Url = "http://127.0.0.1:0" });
        await server.StartAsync();
        Environment.SetEnvironmentVariable("TRADEAPP_ACCOUNT_SERVER", server.Urls.First());
    }

    private static async Task SignInOnceAsync()
    {
        if (ProgramCore.IsUserDataLoaded)
            return;
        // The tests run ProgramCore and TradingCore in their test mode; the program starts both here.
        ProgramCore.Initialize();
        Exchanges.ExchangeTestKit.EnsureExchanges();
        await StartAccountServerAsync();
        var result = await BraroroAuthorizer.AuthorizeAsync(new NetworkCredential(Login, Password));
        Assert.True(result.IsSuccess, $"{result.FailReason} {result.ServerMessage}");
        ProgramCore.LoadCryptoUserData();
        // The sign-in windows other tests open start from an empty form, not this session's login.
        ProgramCore.ConfigManager.General.Login = ProgramCore.ConfigManager.General.Password = string.Empty;
    }
}
