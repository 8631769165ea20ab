/*
 * Application class that starts the desktop program, then runs startup once the framework is
 * ready. It loads XAML, starts the browser engine and picks a theme. Authorization comes first, by
 * saved-credential auto-login or else an authorization window. Only after it succeeds does it load
 * crypto user data, offer an update, build the start window, auto-connect and start the LK
 * service. ProgramCore flags (IsAuthorization, IsShutdown) and ConfigManager settings are shared
 * state read and written along the way. A failed authorization shuts the application down, and an
 * exit handler closes chart browsers before the browser engine.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Diagnostics;
using TradeApp.Core;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Core.Utils.Native.Win;
using TradeApp.Models.Authorization;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Authorization;
using TradeApp.TradingSystem.Braroro;
using TradeApp.TradingSystem.Prop.Login;
using TradeApp.Windows;
using TradeApp.Windows.Chart;
using Xilium.CefGlue;

namespace TradeApp;

public partial class App : Application
{
    /// <summary>
    /// Built once for the process. It takes a delegate that forwards a credential to
    /// BraroroAuthorizer and a prop authorizer layered over a login service and a TCP transport
    /// given a 30-second span. The mode passed to AuthorizeAsync chooses between them.
    /// </summary>
    private static readonly ProductAuthorizer ProductAuthorizer = new(
        credential => BraroroAuthorizer.AuthorizeAsync(credential),
        new PropBraroroAuthorizer(new PropBraroroLoginService(new PropBraroroLoginTcpTransport(TimeSpan.FromSeconds(30)))));

    public override void Initialize()
    {
        // Registered before the XAML load, so the native helpers exist before any window is
        // created.
        WinWindowCloaking.Register();
        WinBorderlessWindows.Register();

        AvaloniaXamlLoader.Load(this);
        // The browser engine of the browser chart starts with the program (its Shutdown ends it on exit).
        CefRuntime.Initialize();

        // A crypto build with no user data loaded yet starts in the Asphalt variant; otherwise the
        // theme set by the XAML stays.
        if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
        {
            RequestedThemeVariant = ThemeVariants.Asphalt;
        }
    }

    /// <summary>
    /// This is async void, so the rest of startup, including the base call at the end, runs only
    /// after every await below completes. An exception after an await does not return to the
    /// framework caller.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The class handler fires for every Window that opens. Each non-main window shown in
            // the taskbar gets its own WindowTitleController.
            Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
            {
                if (window is not MainWindow && window.ShowInTaskbar)
                    new WindowTitleController(window);
            });

            Dispatcher.UIThread.UnhandledException += OnAvaloniaException;
            // Logs stalls of the UI thread from here on.
            UiThreadWatchdog.EnsureStarted();

            // Stays true through all of startup and is cleared only at the end of the success
            // path. Early returns leave it set.
            ProgramCore.IsAuthorization = true;
            ProgramCore.LogManager.Logging(AppNotification.RenderVideoMode,
                Program.VideoMode,
                // Avalonia 12 no longer hands out its graphics service; the Linux modes asked for stand in.
                string.Join(",", Controls.Render.RenderTuning.X11RenderingModes));

            // The handler blocks the exit thread for up to 30 seconds waiting for chart browsers
            // to close. It logs a timeout if they don't, then shuts the browser engine down either
            // way. macOS skips all of it.
            desktop.Exit += (_, _) =>
            {
                if (ProgramCore.IsMacOS)
                    return;

                ProgramCore.LogManager.Logging(AppNotification.CefBeginShutdown);

                if (!GlobalChartsTracker.WaitForAllBrowsersToCloseAsync().Wait(TimeSpan.FromSeconds(30)))
                    ProgramCore.LogManager.Logging(AppNotification.CefEndTimeout);

                CefRuntime.Shutdown();
                ProgramCore.LogManager.Logging(AppNotification.CefEndShutdown);
            };

            AuthorizationWindowBase? authorizationWindow = null;
            AuthorizeResult? authorizationResult = null;

            // A crypto build with a saved login first prepares stored data for that login and the
            // LK server type. The resulting backup's AutoLogin replaces the configured flag, and
            // the backup is disposed when the try block ends. Any failure turns auto-login off, so
            // the authorization window is shown instead.
            if (ProductContext.Current.IsCrypto && !string.IsNullOrWhiteSpace(ProgramCore.ConfigManager.General.Login))
            {
                try
                {
                    var timestamp = Stopwatch.GetTimestamp();

                    ProgramCore.TraceCryptoStartup("authorization/prepare.begin");

                    using var backup = ProgramCore.SavingManager.PrepareCryptoAuthorization(
                        ProgramCore.ConfigManager.General.Login,
                        TradingCore.BraroroLK.ServerType);

                    ProgramCore.TraceCryptoStartup("authorization/prepare.end", startTimestamp: timestamp);

                    ProgramCore.ConfigManager.General.AutoLogin = backup.AutoLogin;
                }
                catch (Exception ex)
                {
                    ProgramCore.LogManager.Logging(AppNotification.DBLoadingConfigError, ex);
                    ProgramCore.ConfigManager.General.AutoLogin = false;
                }
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the window
            // creation below depends on.
            if (ProgramCore.ConfigManager.General.AutoLogin && !string.IsNullOrWhiteSpace(ProgramCore.ConfigManager.General.Login))
            {
                var timestamp = Stopwatch.GetTimestamp();

                ProgramCore.TraceCryptoStartup("authorization/auto-login.begin");

                authorizationResult = await ProductAuthorizer.AuthorizeAsync(
                    ProductContext.Current.Mode,
                    ProgramCore.ConfigManager.General.Login,
                    ProgramCore.ConfigManager.General.Password,
                    ProgramCore.ConfigManager.PropLogin.SelectedEnvironment).ConfigureAwait(true);

                ProgramCore.TraceCryptoStartup("authorization/auto-login.end", authorizationResult.IsSuccess.ToString(), timestamp);
            }

            // This covers both no auto-login attempt (result is null) and a failed one. Non-crypto
            // credentials are saved here. Crypto credentials are saved only after user data loads.
            if (authorizationResult?.IsSuccess != true)
            {
                await SplashProcessor.CloseSplashAsync().ConfigureAwait(true);

                authorizationWindow = CreateAuthorizationWindow();

                authorizationResult = new AuthorizeResult(await authorizationWindow.ShowAndWaitAsync().ConfigureAwait(true));

                if (authorizationResult.IsSuccess && !ProductContext.Current.IsCrypto)
                    SavingManager.SaveCredentials();
            }

            if (authorizationResult?.IsSuccess == true)
            {
                if (ProductContext.Current.IsCrypto)
                {
                    try
                    {
                        // If crypto user data cannot load, the error is logged and the application
                        // shuts down. The return skips the rest of startup and the base call.
                        ProgramCore.LoadCryptoUserData();
                        SavingManager.SaveCredentials();
                    }
                    catch (Exception ex)
                    {
                        ProgramCore.LogManager.Logging(AppNotification.DBLoadingConfigError, ex);
                        ProgramCore.ShutdownApplication();
                        return;
                    }
                }

                // Offered only when a new update exists and its version differs ordinally from the
                // one the user skipped. A true result from the update window ends startup before
                // the main window is built.
                if (ProgramCore.UpdateManager.NewUpdate && !string.Equals(
                        ProgramCore.ConfigManager.General.SkippedUpdateVersion,
                        ProgramCore.UpdateManager.UpdateVersion,
                        StringComparison.Ordinal))
                {
                    await SplashProcessor.CloseSplashAsync().ConfigureAwait(true);
                    if (await ProgramCore.ShowUpdateWindowAsync().ConfigureAwait(true))
                        return;
                }

                if (ProductContext.Current.IsCrypto)
                {
                    var timestamp = Stopwatch.GetTimestamp();

                    ProgramCore.TraceCryptoStartup("listing/start.begin");

                    TradingCore.SymbolsManager.ConnectToListingServer();

                    ProgramCore.TraceCryptoStartup("listing/start.end", startTimestamp: timestamp);
                }

                var layoutStartTimestamp = Stopwatch.GetTimestamp();

                ProgramCore.TraceCryptoStartup("layout/start-window.begin");

                var window = ProgramCore.DockingManager.CreateStartWindow();

                ProgramCore.TraceCryptoStartup("layout/start-window.end", startTimestamp: layoutStartTimestamp);

                // Host is cast with as, so a non-Window host passes null here and to MainWindow
                // below.
                PathsProvider.Init(window.Host as Window);
                UserNotification.Init();

                if (ProductContext.Current.IsCrypto)
                {
                    var timestamp = Stopwatch.GetTimestamp();

                    ProgramCore.TraceCryptoStartup("startup/exports.begin");

                    ConfigurationFile.CompleteCryptoStartupExports();

                    ProgramCore.TraceCryptoStartup("startup/exports.end", startTimestamp: timestamp);
                }

                // The main window is assigned before the authorization and update windows are
                // closed. With OnLastWindowClose, the main window then keeps the application
                // alive.
                desktop.MainWindow = window.Host as Window;
                desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;

                await SplashProcessor.CloseSplashAsync().ConfigureAwait(true);

                authorizationWindow?.Close();
                ProgramCore.UpdateWindow?.Close();

                var startupTimestamp = Stopwatch.GetTimestamp();

                ProgramCore.TraceCryptoStartup("connections/auto-start.begin");

                // Connections start only after the main window is set and the earlier windows are
                // closed.
                TradingCore.AutoConnect();

                ProgramCore.TraceCryptoStartup("connections/auto-start.end", startTimestamp: startupTimestamp);

                if (ProductContext.Current.IsCrypto)
                {
                    var timestamp = Stopwatch.GetTimestamp();

                    ProgramCore.TraceCryptoStartup("lk/start.begin");

                    TradingCore.BraroroLK.Init();

                    ProgramCore.TraceCryptoStartup("lk/start.end", startTimestamp: timestamp);
                }

                ProgramCore.IsAuthorization = false;

                ProgramCore.TraceCryptoStartup("startup/complete");
            }
            else
            {
                // The IsShutdown check makes sure shutdown is requested only once when
                // authorization fails or is cancelled.
                if (!ProgramCore.IsShutdown)
                {
                    ProgramCore.IsShutdown = true;
                    desktop.TryShutdown();
                }
            }

            authorizationWindow = null;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Crypto and Prop map to their own authorization windows. Any other mode throws.
    /// </summary>
    private static AuthorizationWindowBase CreateAuthorizationWindow() => ProductContext.Current.Mode switch
    {
        ProductMode.Crypto => new AuthorizationWindow(),
        ProductMode.Prop => new PropBraroroAuthorizationWindow(),
        _ => throw new InvalidOperationException($"Product mode '{ProductContext.Current.Mode}' is not supported.")
    };

    /// <summary>
    /// Marking the exception handled after logging lets the dispatcher keep running instead of
    /// ending the application.
    /// </summary>
    private void OnAvaloniaException(object? sender, DispatcherUnhandledExceptionEventArgs args)
    {
        ProgramCore.LogManager.Logging(AppNotification.AvaloniaException, args.Exception);
        args.Handled = true;
    }
}
