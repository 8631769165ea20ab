/*
 * Static hub for the terminal process: it holds lazily created service singletons, runs startup
 * and coordinates saving, restart, shutdown and disposal. The static constructor calls Initialize
 * unless test mode is on. Initialize sets the version strings and user agent, starts logging,
 * replays log items queued by Program and creates ConfigManager. In the crypto product Initialize
 * stops after loading credentials, and LoadCryptoUserData later runs InitializeServices and
 * StartUserServices once the profile is authorized; other products run both at once.
 * IsUserDataLoaded, IsAuthorization and the updater state together decide CanBeSavedToDB, which
 * SaveToDB and the configuration autosave check before they write.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Bus;
using TradeApp.Core.Configuration;
using TradeApp.Core.Docking;
using TradeApp.Core.Enums;
using TradeApp.Core.HotKeys;
using TradeApp.Core.Localization;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Logger;
using TradeApp.Core.Mocks;
using TradeApp.Core.Net;
using TradeApp.Core.Product;
using TradeApp.Core.SoundNotifications;
using TradeApp.Core.UserNotifications;
using TradeApp.Core.Utils;
using TradeApp.Core.Utils.Native.Win;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Core.Voices;
using TradeApp.Models.Notification;
using TradeApp.ViewModels.Controls.DOM;
using TradeApp.Windows;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Braroro;
using TradeApp.TradingSystem.Braroro.OpenInterest;
using Braroro.Utils;
using OperatingSystem = TradeApp.Core.Enums.OperatingSystem;

namespace TradeApp.Core;

internal static class ProgramCore
{
    /// <summary>
    /// Used only by the OpenInterestManager getter, whose creation is double-checked under this
    /// lock.
    /// </summary>
    private static readonly object _lockObject = new();

    #region Constants
    internal const string CompanyName = "Braroro";
    internal const string CreateBraroroAccountURL = "https://app.braroro.example/register/";
    internal const string DownloadAppURL = "https://app.braroro.example/trading_app/";

    /// <summary>
    /// Starting value of KnowledgeBaseURL, which its setter can replace at runtime.
    /// </summary>
    internal const string DefaultKnowledgebaseURL = "https://docs.braroro.example/docs/terminal/";
    internal const string DocumentationRelativeURL = "intro-terminal";
    internal const string ConditionsRelativeURL = "trading-bonuses";
    internal const string OrderBookSettingsRelativeURL = "terminal-window-orderbook/volume-lifetime#минимальные-значения-объемов-в-режиме-отображения-времени-жизни-плотности";
    internal const string BrowserUserTokenGuidURL = "terminal-start-for-working/create_and_settings_connection#подключение-к-бирже-mexc-с-использованием-u_id";
    #endregion

    #region Handlers
    /// <summary>
    /// Raised by StartUserServices with a null sender once the autosave has started. For non-crypto
    /// products that call runs inside the static constructor, so a handler added after the class is
    /// first touched does not see it.
    /// </summary>
    internal static event EventHandler OnInitialized;
    #endregion

    #region Singletons
    /// <summary>
    /// Assigned in StartUserServices and null before that.
    /// </summary>
    internal static Clock Clock { get; private set; } = null;
    /// <summary>
    /// Created on first read without a lock; ConfigureForTesting can set the backing field first,
    /// and the getter then returns that instance.
    /// </summary>
    internal static BusService BusService
    {
        get
        {
            if (_busService is null)
                _busService = new BusService();

            return _busService;
        }
    }

    /// <summary>
    /// Creation is bracketed by startup trace stages, so the trace records how long the constructor
    /// took. In the crypto product InitializeServices reads this property to force creation;
    /// otherwise StartUserServices creates it when it starts the global hook.
    /// </summary>
    internal static HotKeysManager HotKeysManager
    {
        get
        {
            if (_hotKeysManager is null)
            {
                long startupStarted = Stopwatch.GetTimestamp();
                TraceCryptoStartup("manager/hotkeys.begin");
                if (_hotKeysManager is null)
                    _hotKeysManager = new();
                TraceCryptoStartup("manager/hotkeys.end", started: startupStarted);
            }

            return _hotKeysManager;
        }
    }

    /// <summary>
    /// Double-checked creation: the second null test under the lock keeps two threads that both saw
    /// null from each building a manager.
    /// </summary>
    internal static OpenInterestManager OpenInterestManager
    {
        get
        {
            if (_openInterestManager is null)
                lock (_lockObject)
                    if (_openInterestManager is null)
                        _openInterestManager = new();

            return _openInterestManager;
        }
    }

    /// <summary>
    /// Created on first read. Because the setter can assign null, the next read then builds a fresh
    /// Localizer.
    /// </summary>
    internal static Localizer Localizer
    {
        get
        {
            if (field is null)
                field = new();

            return field;
        }

        set
        {
            field = value;
        }
    }

    /// <summary>
    /// Defaults to the Serilog-backed manager; Initialize points it at the logs folder, and
    /// ConfigureForTesting can supply a replacement first.
    /// </summary>
    internal static ILogger LogManager
    {
        get
        {
            if (_logManager is null)
                _logManager = new SerilogManager();

            return _logManager;
        }
    }

    internal static CryptoProvider CryptoProvider
    {
        get
        {
            if (field is null)
                field = new CryptoProvider();

            return field;
        }
    }

    internal static NotificationService Notifier
    {
        get
        {
            if (_notifier is null)
                _notifier = new NotificationService();

            return _notifier;
        }
    }

    /// <summary>
    /// These three providers are created in InitializeServices, so they stay null until user data
    /// loads; Dispose reaches them through null-conditional calls for that reason.
    /// </summary>
    internal static SoundsProvider SoundsProvider { get; private set; } = null;
    internal static NotificationProvider NotificationProvider { get; private set; } = null;
    internal static VoiceProviderBase VoiceProvider { get; private set; } = null;

    /// <summary>
    /// Full assembly version string, or "Unspecified" when the assembly carries no version.
    /// </summary>
    internal static string Version
    {
        get => field;
        private set
        {
            field = value;
        }
    } = string.Empty;

    internal static string LKVersion
    {
        get => field;
        private set
        {
            field = value;
        }
    } = string.Empty;

    /// <summary>
    /// Built from the local app data folder and the crypto flag, so ProductContext must be set up
    /// before the first read.
    /// </summary>
    internal static SavingManager SavingManager
    {
        get
        {
            if (field is null)
                field = new(Program.GetLocalAppDataFolder(), ProductContext.Current.IsCrypto);

            return field;
        }
    }

    internal static ThemesManager ThemesManager
    {
        get
        {
            if (_themesManager is null)
            {
                long startupStarted = Stopwatch.GetTimestamp();
                TraceCryptoStartup("manager/themes.begin");
                if (_themesManager is null)
                    _themesManager = new();
                TraceCryptoStartup("manager/themes.end", started: startupStarted);
            }

            return _themesManager;
        }
    }

    /// <summary>
    /// Assigned in Initialize or ConfigureForTesting; code that reads it before either has run gets
    /// null.
    /// </summary>
    internal static ConfigManager ConfigManager { get; private set; } = null;

    internal static DockingManager DockingManager
    {
        get
        {
            if (_dockingManager is null)
            {
                long startupStarted = Stopwatch.GetTimestamp();
                TraceCryptoStartup("manager/docking.begin");
                if (_dockingManager is null)
                    _dockingManager = new();
                TraceCryptoStartup("manager/docking.end", started: startupStarted);
            }

            return _dockingManager;
        }
    }

    internal static WindowResizeDragHelper WindowResizeDragHelper
    {
        get
        {
            if (field is null)
                field = new();

            return field;
        }
    }

    internal static UpdateManager UpdateManager
    {
        get
        {
            if (field is null)
                field = new();

            return field;
        }
    }

    internal static ContextMenuManager ContextMenuManager
    {
        get
        {
            if (field is null)
                field = new();

            return field;
        }
    }

    /// <summary>
    /// Created when the type initializes; StartUserServices starts it, and Dispose stops it only in
    /// the states where StartUserServices could have run.
    /// </summary>
    internal static ExternalApiServer ExternalAPIServer { get; } = new();
    #endregion

    #region Variables
    /// <summary>
    /// ShutdownApplication and RestartApplication set this before asking the lifetime to shut down
    /// and clear it again when the shutdown is refused.
    /// </summary>
    internal static bool IsShutdown { get; set => field = value; }
    internal static bool IsRestarting { get; set => field = value; }
    internal static bool IsAuthorization { get; set => field = value; }
    internal static bool ShowDebugInfo { get; set => field = value; }
    internal static bool IsEmergencyClosing { get; set => field = value; }
    /// <summary>
    /// Replaced each time ShowUpdateWindowAsync runs, so it holds the most recent update window.
    /// </summary>
    internal static UpdateWindow UpdateWindow { get; private set; } = null;

    /// <summary>
    /// Runs on the UI thread and keeps at most one limit window open: a second call brings the open
    /// one forward instead of building another. Nothing is shown outside a classic desktop lifetime
    /// or when there is no visible parent.
    /// </summary>
    internal static void ShowSignalPushLimit(int limit)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_signalPushLimitWindow is not null)
            {
                _signalPushLimitWindow.Activate();
                return;
            }

            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
                return;

            // The active window is the owner if one exists; otherwise the main window is used.
            var parent = desktop.Windows.FirstOrDefault(window => window.IsActive) ?? desktop.MainWindow;
            // The comparison with true covers a null parent as well as a hidden one.
            if (parent?.IsVisible != true)
                return;

            var viewModel = SignalPushLimitViewModel.Create(limit, TradingCore.ExchangeUserConnectionStorage);
            var popup = new TradeApp.Controls.DOM.SignalPushLimitPopup { DataContext = viewModel };
            var window = new Window
            {
                Title = viewModel.Title,
                Content = popup,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowDecorations = WindowDecorations.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };

            // The popup has no window chrome of its own, so it closes its host window through this
            // event.
            popup.CloseRequested += delegate { window.Close(); };
            // Clearing the field on close lets the next call open a new window.
            window.Closed += delegate { _signalPushLimitWindow = null; };
            _signalPushLimitWindow = window;
            // ShowDialog is not awaited, so the posted callback returns as soon as the window
            // opens; the field set above is what stops a second window from opening.
            window.ShowDialog(parent);
        });
    }

    /// <summary>
    /// Only the two macOS values count, so a Mac on any other architecture, which CurrentOS maps to
    /// Unknown, reads false here.
    /// </summary>
    internal static bool IsMacOS
    {
        get
        {
            OperatingSystem os = CurrentOS;
            return os is OperatingSystem.MacOSx64 or OperatingSystem.MacOSarm64;
        }
    }
    internal static string KnowledgeBaseURL { get; set => field = value; } = DefaultKnowledgebaseURL;
    /// <summary>
    /// In the crypto product nothing may be saved until InitializeServices has loaded user data.
    /// After that, saving is also blocked while authorization is in progress or while the updater
    /// is in its startup state.
    /// </summary>
    internal static bool CanBeSavedToDB
    {
        get
        {
            if (ProductContext.Current.IsCrypto && !IsUserDataLoaded)
                return false;

            return !IsAuthorization && UpdateManager.UpdatingState != AppUpdatingState.OnStartup;
        }
    }
    /// <summary>
    /// Read once from the embedded settings asset and cached; the JSON object maps numeric ids to
    /// symbol titles.
    /// </summary>
    internal static Dictionary<int, string> OldSymbolTitles
    {
        get
        {
            if (field is null)
            {
                using (var sr = new StreamReader(AssetLoader.Open(new Uri("avares://" + Program.DefaultAppName + "/Assets/Settings/symboltitles.json")), Encoding.UTF8))
                    field = JsonConvert.DeserializeObject<Dictionary<int, string>>(sr.ReadToEnd());
            }

            return field;
        }
    }

    /// <summary>
    /// Worked out on first read and cached in a nullable field. Windows maps to Windows, macOS maps
    /// by process architecture (x64 or Arm64), and every other platform or architecture stays
    /// Unknown.
    /// </summary>
    internal static OperatingSystem CurrentOS
    {
        get
        {
            if (_currentOS is null)
            {
                _currentOS = OperatingSystem.Unknown;

                if (System.OperatingSystem.IsWindows())
                    _currentOS = OperatingSystem.Windows;
                else if (System.OperatingSystem.IsMacOS())
                {
                    switch (RuntimeInformation.ProcessArchitecture)
                    {
                        case Architecture.X64:
                            {
                                _currentOS = OperatingSystem.MacOSx64;
                                break;
                            }
                        case Architecture.Arm64:
                            {
                                _currentOS = OperatingSystem.MacOSarm64;
                                break;
                            }
                    }
                }
            }

            return _currentOS.Value;
        }
    }

    internal static bool NeedNotifyAboutGlobalHook { get; set => field = value; }
    /// <summary>
    /// Starts with room for ten windows.
    /// </summary>
    internal static HashSet<Window> FullScreenWindowActivatedWindow { get; } = new(10);
    /// <summary>
    /// The autosave check uses this to skip a run while either manager is writing its database.
    /// </summary>
    internal static bool IsDataBaseSaving => ConfigManager.IsSaving || HotKeysManager.IsSaving;
    internal static string UserAgent { get; private set; } = string.Empty;
    internal static bool IsInitiallizing { get; set => field = value; } = false;
    internal static bool IsUserDataLoaded { get; private set; } = false;

    /// <summary>
    /// Tracing is on only for the crypto product after ProductContext is initialized, unless the
    /// environment variable is exactly "0"; leaving it unset or giving any other value keeps
    /// tracing on.
    /// </summary>
    internal static bool IsCryptoStartupTraceEnabled
        => ProductContext.IsInitialized
           && ProductContext.Current.IsCrypto
           && !string.Equals(Environment.GetEnvironmentVariable("TRADEAPP_CRYPTO_STARTUP_TRACE"), "0", StringComparison.Ordinal);

    private static BusService _busService;
    private static HotKeysManager _hotKeysManager;
    private static ILogger _logManager;
    private static OpenInterestManager _openInterestManager;
    private static NotificationService _notifier;
    private static ConfigurationAutosave _configurationAutosave;
    private static ThemesManager _themesManager;
    private static DockingManager _dockingManager;
    private static OperatingSystem? _currentOS = null;
    private static Window _signalPushLimitWindow;
    #endregion
    /// <summary>
    /// Created only on Windows, in StartUserServices.
    /// </summary>
    private static WinLowLevelKeyboardHook _keyboardHook;
    /// <summary>
    /// Set before the work in LoadCryptoUserData begins, so a run that fails partway still blocks a
    /// second call.
    /// </summary>
    private static bool _isCryptoUserDataRequested;

    /// <summary>
    /// In test mode nothing is initialized, so tests set up the shared services through
    /// ConfigureForTesting.
    /// </summary>
    static ProgramCore()
    {
        if (ProgramCoreTestSwitch.IsTestMode)
            return;

        Initialize();
    }

    #region Methods

    /// <summary>
    /// Does nothing when no Avalonia application exists. IsInitiallizing is raised for the whole
    /// run and cleared in the finally block even if a step throws.
    /// </summary>
    internal static void Initialize()
    {
        if (Application.Current is null)
            return;

        try
        {
            IsInitiallizing = true;

            //Version
            var version = typeof(ProgramCore).Assembly.GetName().Version;
            if (version is null)
            {
                Version = "Unspecified";
                LKVersion = string.Empty;
            }
            else
            {
                Version = $"{version}{string.Empty}";
                LKVersion = version.Revision != 0
                    ? version.ToString()
                    : string.Create(
                        CultureInfo.InvariantCulture,
                        $"{version.Major}.{version.Minor}.{version.Build}");
            }

            // Carries the version and the OS enum name, so server logs can tell builds and
            // platforms apart.
            UserAgent = $"Braroro.terminal/{Version} ({CurrentOS}; support@braroro.example)";

            // The log sink writes to files named from the "log-.clef" pattern in the logs folder;
            // ExportSupportReport later collects these .clef files.
            LogManager.Initialize(Path.Combine(SavingManager.LogsPath, "log-.clef"));
            // Replays messages that Program queued before logging existed, keeping their arguments
            // when present.
            foreach (var loggerItem in Program.LoggerItems)
            {
                if (loggerItem.LoggingArgs is null)
                    LogManager.Logging(loggerItem.Notification, loggerItem.Exception);
                else
                    LogManager.Logging(loggerItem.Notification, loggerItem.LoggingArgs, loggerItem.Exception);
            }
            // Cleared so the same entries are not written twice if Initialize runs again.
            Program.LoggerItems.Clear();

            // A start launched by RestartApplication logs a different notification than a fresh
            // start.
            var appNotification = Program.IsRestarted ? AppNotification.AppInitializationRestarting : AppNotification.AppInitializing;
            LogManager.Logging(appNotification, [Version, CurrentOS.GetDescription()]);
            LogManager.Logging(AppNotification.AppInitialization);

            // The other products have one settings folder: the configuration operation the
            // command line asked for (load, layout reset) is applied before the settings are read.
            if (!ProductContext.Current.IsCrypto)
                Program.ApplyStartupOperation(SavingManager.SettingsPath);

            long configurationStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("manager/config.begin");
            // ConfigureForTesting may have supplied a manager already, so one is created only when
            // none is set.
            if (ConfigManager is null)
                ConfigManager = new();
            TraceCryptoStartup("manager/config.end", started: configurationStarted);

            // The crypto path marks authorization as in progress (which blocks saving), forces
            // auto-login, sets the language from the detected locale and loads stored credentials.
            // It then returns without starting services; LoadCryptoUserData continues after
            // authorization.
            if (ProductContext.Current.IsCrypto)
            {
                IsAuthorization = true;
                ConfigManager.General.AutoLogin = true;
                Models.Configuration.App.GeneralConfig.Language = Localizer.DetectLocale();
                long authorizationStarted = Stopwatch.GetTimestamp();
                TraceCryptoStartup("bootstrap/credentials.begin");
                SavingManager.LoadCredentials();
                TraceCryptoStartup("bootstrap/credentials.end", started: authorizationStarted);

                return;
            }

            InitializeServices();
            StartUserServices();
        }
        finally
        {
            IsInitiallizing = false;
        }
    }

    /// <summary>
    /// Second stage of crypto startup. It throws unless this is the crypto product, user data is
    /// not yet loaded and no earlier call was made. It then publishes the legacy migration for the
    /// profile, applies the command-line operation, loads data and starts services, passing the
    /// authorizer's completion step so it runs after the clock exists and before notifications
    /// start.
    /// </summary>
    internal static void LoadCryptoUserData()
    {
        if (!ProductContext.Current.IsCrypto || IsUserDataLoaded || _isCryptoUserDataRequested)
            throw new InvalidOperationException("Crypto user data cannot be initialized in the current startup state.");

        // Both the profile read and the authorization check run before the request flag is set, so
        // if either throws the method can still be called again.
        _ = SavingManager.CryptoProfile.Current;
        BraroroAuthorizer.EnsureCryptoAuthorization(SavingManager.CryptoProfile.Current);
        _isCryptoUserDataRequested = true;
        IsInitiallizing = true;
        try
        {
            long userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("profile/publish.begin", SavingManager.CryptoProfile.Current.RootPath);
            SavingManager.LegacyMigration.PublishAfterAuthorization(SavingManager.CryptoProfile.Current);
            TraceCryptoStartup("profile/publish.end", started: userDataStarted);

            userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("profile/startup-operation.begin");
            Program.ApplyCryptoStartupOperation();
            TraceCryptoStartup("profile/startup-operation.end", started: userDataStarted);

            InitializeServices();

            userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("services/start.begin");
            StartUserServices(BraroroAuthorizer.CompleteCryptoAuthorization);
            TraceCryptoStartup("services/start.end", started: userDataStarted);
        }
        finally
        {
            IsInitiallizing = false;
        }
    }

    /// <summary>
    /// Logs one startup stage with the thread id, the current timestamp, the elapsed milliseconds
    /// and an optional detail. A begin call passes no start, so its elapsed value is -1. The
    /// matching end call passes the timestamp taken just before its begin call, and the elapsed
    /// time between the two is logged.
    /// </summary>
    internal static void TraceCryptoStartup(string stage, string? detail = null, long started = 0,
        long startTimestamp = 0, long startedTicks = 0, long elapsedSince = 0)
    {
        // Callers name the start under several names; at most one is given.
        started += startTimestamp + startedTicks + elapsedSince;
        // The start value is summed before this check, but nothing is logged while tracing is off.
        if (!IsCryptoStartupTraceEnabled)
            return;

        long now = Stopwatch.GetTimestamp();
        LogManager.Logging(
            AppNotification.CryptoStartupStage,
            [
                stage,
                Environment.CurrentManagedThreadId,
                now,
                started == 0 ? -1 : Stopwatch.GetElapsedTime(started, now).TotalMilliseconds,
                detail ?? string.Empty
            ]);
    }

    /// <summary>
    /// Loads user data in a fixed order: the sound, voice and notification providers, the stored
    /// configuration, version backups and then the trading data. Credentials come last: the crypto
    /// product applies exchange credentials to the loaded trading data, and other products load
    /// them here. IsUserDataLoaded is set only when every step has passed, so if one throws, crypto
    /// saving stays blocked.
    /// </summary>
    private static void InitializeServices()
    {
        long userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("manager/sound-voice.begin");
        SoundsProvider = new();
        // macOS speaks through its "say" command; elsewhere the Windows speech engine is tried.
        VoiceProvider = IsMacOS ? new MacOSVoiceProvider() : new WindowsVoiceProvider();
        NotificationProvider = new();
        TraceCryptoStartup("manager/sound-voice.end", started: userDataStarted);

        userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("config/load.begin", SavingManager.SettingsPath);
        ConfigManager.LoadFromDB();
        TraceCryptoStartup("config/load.end", started: userDataStarted);

        userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("config/version-backups.begin");
        // Runs after the configuration load and compares GeneralConfig.LastVersion with the
        // running version to decide whether to back up databases.
        ProceedDBMigration();
        TraceCryptoStartup("config/version-backups.end", started: userDataStarted);

        // Set after LoadFromDB so the loaded chart setting cannot replace the choice carried over
        // the restart.
        if (Program.UseTradingViewChartsAfterRestart)
            ConfigManager.Chart.TradingViewCharts = true;

        if (ProductContext.Current.IsCrypto)
        {
            userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("manager/account-cache.begin");
            // The crypto profile cache is set up before TradingCore loads its data.
            TradingCore.InitializeProfileCache();
            TraceCryptoStartup("manager/account-cache.end", started: userDataStarted);
        }

        userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("trading/load.begin");
        TradingCore.LoadFromDB();
        TraceCryptoStartup("trading/load.end", started: userDataStarted);
        if (ProductContext.Current.IsCrypto)
        {
            userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("trading/apply-credentials.begin");
            SavingManager.ApplyExchangeCredentials();
            TraceCryptoStartup("trading/apply-credentials.end", started: userDataStarted);
            // Reading the property forces the hotkeys manager to exist before services start.
            _ = HotKeysManager;
        }
        else
            SavingManager.LoadCredentials();

        IsUserDataLoaded = true;
    }

    /// <summary>
    /// Starts the runtime services. The clock comes first, then the optional authorization
    /// completion step and notifications. The global hotkey hook and the external API server are
    /// then started without awaiting, so startup goes on while they come up. Last come the Windows
    /// keyboard hook, the configuration autosave and the OnInitialized event.
    /// </summary>
    internal static void StartUserServices(Action? completeAuthorization = null)
    {
        long userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("manager/clock.begin");
        Clock = new();
        TraceCryptoStartup("manager/clock.end", started: userDataStarted);
        if (completeAuthorization is not null)
        {
            userDataStarted = Stopwatch.GetTimestamp();
            TraceCryptoStartup("authorization/complete.begin");
            completeAuthorization();
            TraceCryptoStartup("authorization/complete.end", started: userDataStarted);
        }
        userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("manager/notifications.begin");
        NotificationProvider.Initialize();
        TraceCryptoStartup("manager/notifications.end", started: userDataStarted);

        userDataStarted = Stopwatch.GetTimestamp();
        TraceCryptoStartup("services/launch.begin");
        HotKeysManager.StartGlobalHookAsync();
        ExternalAPIServer.StartAsync();

        if (CurrentOS == OperatingSystem.Windows)
            _keyboardHook = new();

        LogManager.Logging(AppNotification.AppInitialized);

        // The autosave writes configuration files with the configuration extension into the
        // settings folder. Each run saves only when the user enabled autosave, saving is allowed
        // and neither database is mid-write; errors are logged rather than thrown.
        _configurationAutosave = new(SavingManager.SettingsPath, ConfigurationFile.Extension,
            enabled: () => ConfigManager.Settings.IsAutosaveEnabled && CanBeSavedToDB && !IsDataBaseSaving,
            save: path => ConfigurationFile.SaveConfiguration(path, true),
            logError: ex => LogManager.Logging(AppNotification.SaveLoadDialogException, ex));
        _configurationAutosave.Start();

        OnInitialized?.Invoke(null, EventArgs.Empty);
        TraceCryptoStartup("services/launch.end", started: userDataStarted);
    }

    /// <summary>
    /// Repeated calls do nothing while a shutdown is under way. The flag is set before TryShutdown
    /// so that closing handlers can see it, and it is cleared when the lifetime refuses to shut
    /// down.
    /// </summary>
    internal static void ShutdownApplication()
    {
        if (IsShutdown)
            return;

        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        IsShutdown = true;
        if (!desktop.TryShutdown())
            IsShutdown = false;
    }

    internal static void RestartApplication(List<string> args)
        => RestartApplication(args, false);

    /// <summary>
    /// Adds a restart marker with this process id to the arguments, for example "/restart:::1234"
    /// for process 1234, after binding them to the current crypto profile when that product runs.
    /// When the arguments are not null the marker is added to the caller's list or to the list
    /// BindToProfile returns.
    /// </summary>
    internal static void RestartApplication(List<string> args, bool launchBeforeShutdown)
    {
        args ??= new(1);

        if (ProductContext.Current.IsCrypto)
            args = CryptoProfileOperation.BindToProfile(args, SavingManager.CryptoProfile.Current);

        args.Add("/restart:::" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        // In this mode the new process starts first. If the shutdown is then refused, both flags
        // are reset, the new process is killed if it is still running and an exception is thrown,
        // so two terminals are not left running.
        if (launchBeforeShutdown)
        {
            using var restartProcess = Process.Start(Environment.ProcessPath, args)
                ?? throw new InvalidOperationException("The terminal restart process could not be started.");

            IsRestarting = true;
            var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime;
            IsShutdown = true;

            if (!desktop.TryShutdown())
            {
                IsShutdown = false;
                IsRestarting = false;
                if (!restartProcess.HasExited)
                    restartProcess.Kill();

                throw new InvalidOperationException("The terminal restart was cancelled during shutdown.");
            }

            return;
        }

        // In the default mode the new process starts only after the shutdown is accepted; when it
        // is refused, IsRestarting is cleared and the call returns quietly.
        IsRestarting = true;
        ShutdownApplication();
        if (!IsShutdown)
        {
            IsRestarting = false;
            return;
        }

        Process.Start(Environment.ProcessPath, args);
    }

    /// <summary>
    /// Without an owner the window is shown on its own and awaited; with one it is shown as a modal
    /// dialog. When the user accepted, or an update is required anyway, macOS restarts the app,
    /// other systems shut it down, and the method returns true.
    /// </summary>
    internal static async Task<bool> ShowUpdateWindowAsync(Window? owner = null)
    {
        UpdateWindow = new(owner is null);

        bool result;
        if (owner is null)
            result = await UpdateWindow.ShowAndWaitAsync().ConfigureAwait(true);
        else
            result = await UpdateWindow.ShowDialog<bool>(owner).ConfigureAwait(true);

        if (result || UpdateManager.UpdateRequired)
        {
            if (IsMacOS)
                RestartApplication([]);
            else
                ShutdownApplication();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes the configuration tables only when CanBeSavedToDB allows it, and logs whether the
    /// save ran or was cancelled.
    /// </summary>
    internal static void SaveToDB()
    {
        LogManager.Logging(AppNotification.ProgramCoreSaving);

        if (!CanBeSavedToDB)
        {
            LogManager.Logging(AppNotification.ProgramCoreSaveCancelled);
            return;
        }

        ConfigManager.SaveTablesToDB();

        LogManager.Logging(AppNotification.ProgramCoreSaved);
    }

    /// <summary>
    /// Passes the current local time to StopAndCleanup; the call does nothing if autosave never
    /// started.
    /// </summary>
    internal static void StopConfigurationAutosave()
        => _configurationAutosave?.StopAndCleanup(DateTime.Now);

    /// <summary>
    /// Saves everything for a crypto account switch while other writers are held off. The steps
    /// are: prepare the settings window, stop autosave, pause deferred config saves and wait for
    /// pending settings saves. DOM and exchange saves then run in parallel on pool threads,
    /// followed by the layout and finally the settings and trading data. ConfigureAwait(true)
    /// resumes on the caller's context, so the layout save runs there. ResumeCryptoProfileSaves
    /// undoes the pauses.
    /// </summary>
    internal static async Task SaveCryptoProfileForRestartAsync()
    {
        if (!ProductContext.Current.IsCrypto || !IsUserDataLoaded || !CanBeSavedToDB)
            throw new InvalidOperationException("Crypto profile saving is not available.");

        _ = SavingManager.CryptoProfile.Current;
        await MeasureCryptoSaveAsync("account-switch/total", async () =>
        {
            SettingsWindow.PrepareCryptoProfileSave();
            MeasureCryptoSave("account-switch/stop-autosave", StopConfigurationAutosave);
            ConfigManager.PauseDeferredSaves();
            await MeasureCryptoSaveAsync("account-switch/pending-settings",
                SettingsWindow.WaitForPendingSavesAsync).ConfigureAwait(true);
            await Task.WhenAll(
                Task.Run(() => MeasureCryptoSaveAsync("account-switch/pending-dom",
                    DOMUserConfig.SavePendingForRestartAsync)),
                Task.Run(() => MeasureCryptoSaveAsync("account-switch/pending-exchange",
                    TradingCore.ExchangeStorage.SavePendingForRestartAsync))).ConfigureAwait(true);
            MeasureCryptoSave("account-switch/layout", () => DockingManager.SaveToDB(false, true));

            await Task.Run(() =>
            {
                // Settings are written before trading data, both on one pool thread, and only
                // after the DOM and exchange saves have finished.
                SettingsWindow.SaveCryptoSettingsToDB(true);
                MeasureCryptoSave("account-switch/trading", () => TradingCore.SaveToDB(true));
            }).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Times a save step; the timing is logged in the finally block, so failed steps are timed too.
    /// A failure is also logged with the account key, or "not-loaded" before user data exists, and
    /// is then rethrown with its stack intact.
    /// </summary>
    internal static void MeasureCryptoSave(string operation, Action save)
    {
        long started = Stopwatch.GetTimestamp();
        try
        {
            save();
        }
        catch (Exception exception)
        {
            LogManager.Logging(AppNotification.CryptoSettingsFileOperation,
                $"Account={(IsUserDataLoaded ? SavingManager.CryptoProfile.Current.AccountKey : "not-loaded")}; stage=save-failed; operation={operation}", exception);
            throw;
        }
        finally
        {
            LogManager.Logging(AppNotification.CryptoSaveTiming,
                [operation, Stopwatch.GetElapsedTime(started).TotalMilliseconds]);
        }
    }

    /// <summary>
    /// The async form logs only the timing; exceptions pass through to the caller without a
    /// separate failure entry.
    /// </summary>
    internal static async Task MeasureCryptoSaveAsync(string operation, Func<Task> save)
    {
        long started = Stopwatch.GetTimestamp();
        try
        {
            await save().ConfigureAwait(true);
        }
        finally
        {
            LogManager.Logging(AppNotification.CryptoSaveTiming,
                [operation, Stopwatch.GetElapsedTime(started).TotalMilliseconds]);
        }
    }

    /// <summary>
    /// Reverses the pauses taken by SaveCryptoProfileForRestartAsync: the pending restart save is
    /// cancelled, then deferred config, DOM and exchange saves resume and autosave starts again.
    /// </summary>
    internal static void ResumeCryptoProfileSaves()
    {
        SavingManager.CancelCryptoRestartSave();
        ConfigManager.ResumeDeferredSaves();
        DOMUserConfig.ResumePendingSaves();
        TradingCore.ExchangeStorage.ResumePendingSaves();
        _configurationAutosave?.Start();
    }

    /// <summary>
    /// Autosave is disposed first so it cannot fire while the managers close. The crypto branch
    /// goes through the backing fields with null-conditional calls, so managers that were never
    /// created stay uncreated; the other branch uses the properties, which build a manager if it is
    /// missing. The main layout is closed before the docking manager is disposed.
    /// </summary>
    internal static void Dispose()
    {
        _configurationAutosave?.Dispose();

        LogManager.Logging(AppNotification.ProgramCoreDisposing);

        if (ProductContext.Current.IsCrypto)
        {
            _openInterestManager?.Dispose();
            _hotKeysManager?.Dispose();
            _themesManager?.Dispose();
            ConfigManager.Dispose();
            _dockingManager?.CloseMainLayout();
            _dockingManager?.Dispose();
        }
        else
        {
            OpenInterestManager.Dispose();
            HotKeysManager.Dispose();
            ThemesManager.Dispose();
            ConfigManager.Dispose();
            DockingManager.CloseMainLayout();
            DockingManager.Dispose();
        }
        _keyboardHook?.Dispose();
        SoundsProvider?.Dispose();
        VoiceProvider?.Dispose();
        // The API server is stopped only where StartUserServices could have started it; for the
        // crypto product that requires loaded user data.
        if (!ProductContext.Current.IsCrypto || IsUserDataLoaded)
            ExternalAPIServer.StopAsync();

        LogManager.Logging(AppNotification.ProgramCoreDisposed);
    }

    /// <summary>
    /// Builds a zip in memory and then writes it to the chosen path. It holds the CEF and graphics
    /// logs, the layout and hotkeys databases, the five newest .clef logs and a report.txt with the
    /// app name and version, the OS and the local time. Missing files are skipped, and any failure
    /// is logged and shown as an error toast instead of being thrown.
    /// </summary>
    internal static void ExportSupportReport(string archiveFilePath)
    {
        try
        {
            using (MemoryStream stream = new())
            {
                // leaveOpen keeps the memory stream usable after the archive is disposed; the
                // archive must be disposed before the copy below, because that is when the zip
                // finishes writing.
                using (ZipArchive archive = new(stream, mode: ZipArchiveMode.Create, leaveOpen: true))
                {
                    AddArchiveEntryFromFile(archive, "CEFWork.log", Path.Combine(SavingManager.LogsPath, "CEFWork.log"));
                    AddArchiveEntryFromFile(archive, "graphics-probe.log", Path.Combine(SavingManager.LogsPath, "graphics-probe.log"));
                    AddArchiveEntryFromFile(archive, "layout.db", Path.Combine(SavingManager.SettingsPath, "layout.db"));
                    AddArchiveEntryFromFile(archive, "hotkeys.db", Path.Combine(SavingManager.SettingsPath, "hotkeys.db"));

                    // Only .clef files count, newest first by last write time, so at most five log
                    // files are added.
                    foreach (var file in Directory.GetFiles(SavingManager.LogsPath).Select(x => new FileInfo(x))
                                                  .Where(x => Path.GetExtension(x.Extension) == ".clef")
                                                  .OrderByDescending(x => x.LastWriteTime).Take(5))
                        AddArchiveEntryFromFile(archive, file.Name, file.FullName);

                    // The writer is disposed at the end of the archive block, before the archive
                    // itself, so the report text is flushed into its entry.
                    using var writer = new StreamWriter(archive.CreateEntry("report.txt").Open());
                    writer.WriteLine($"{Program.DefaultAppName} {Version}");
                    writer.WriteLine(CurrentOS);
                    writer.WriteLine(DateTime.Now);
                }

                using (FileStream fs = new(archiveFilePath, FileMode.Create))
                {
                    // The stream is rewound because writing the archive left the position at its
                    // end.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fs);

                    NotificationSettings notificationSettings = new NotificationSettings(NotificationType.Toast);
                    // The success toast shows only the file name, not the full path.
                    Notifier.Publish(AppNotification.SupReportExportedNotification, notificationSettings, Path.GetFileName(archiveFilePath)!);
                }
            }
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.SaveLoadDialogException, ex);

            // The error toast is hosted on the settings window.
            var settings = new NotificationSettings(NotificationType.Toast).WithHost(SettingsWindow.Instance);
            Notifier.Publish(AppNotification.SupReportExportException, settings);
        }
    }

    /// <summary>
    /// Replaces the logger, bus, notifier and config manager with supplied instances; the lazy
    /// getters then return these instead of creating their own.
    /// </summary>
    internal static void ConfigureForTesting(ILogger logManager, BusService busService, NotificationService notifier, ConfigManager configManager)
    {
        _logManager = logManager;
        _busService = busService;
        _notifier = notifier;
        ConfigManager = configManager;
        UserAgent = "Braroro.test";
    }

    #endregion

    #region Utils
    /// <summary>
    /// Does nothing when the last recorded version matches the running one exactly. Otherwise it
    /// backs up the layout and exchanges databases only when the last version is older than 7.0.0
    /// or cannot be read. For example "6.5.2 beta" parses to 6.5.2 and triggers the backup, while
    /// "7.1.0" does not.
    /// </summary>
    private static void ProceedDBMigration()
    {
        if (string.Equals(Models.Configuration.App.GeneralConfig.LastVersion, Version, StringComparison.Ordinal))
            return;

        if (!IsVersion(Models.Configuration.App.GeneralConfig.LastVersion, 7, 0, 0))
            return;

        string settingsPath = SavingManager.SettingsPath;
        BackupDatabaseFile(Path.Combine(settingsPath, "layout.db"), Path.Combine(settingsPath, "layoutTV.db"));
        BackupDatabaseFile(Path.Combine(settingsPath, "exchanges.db"), Path.Combine(settingsPath, "exchanges65.db"));
    }

    /// <summary>
    /// In the crypto product an existing backup is kept rather than overwritten, and a missing
    /// source is skipped. Errors are logged instead of thrown, so a failed backup does not stop
    /// startup.
    /// </summary>
    private static void BackupDatabaseFile(string path, string backupPath)
    {
        try
        {
            if (ProductContext.Current.IsCrypto && File.Exists(backupPath))
                return;

            if (!File.Exists(path))
                return;

            // Pooling is off so the connection really closes and releases the file before the
            // copy.
            using (var connection = new SqliteConnection($"Data Source={path};Pooling=False;"))
            {
                connection.Open();
                using var command = new SqliteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection);
                // The TRUNCATE checkpoint writes the WAL contents into the main database file, so
                // copying only that file captures the committed data.
                command.ExecuteNonQuery();
            }

            // Overwrites any earlier backup at the target path.
            File.Copy(path, backupPath, true);
        }
        catch (Exception ex)
        {
            LogManager.Logging(AppNotification.DBLoadingLayoutError, ex);
        }
    }

    /// <summary>
    /// Returns true when the source version is lower than the given one, and also when the source
    /// is blank or its first word does not parse as a version. Only the first space-separated token
    /// is read: "6.9.3 rc" compares as 6.9.3 and is lower than 7.0.0.
    /// </summary>
    private static bool IsVersion(string source, long major, long minor, long build)
    {
        if (string.IsNullOrWhiteSpace(source))
            return true;

        var firstElement = source.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        if (!System.Version.TryParse(firstElement, out var sourceVersion))
            return true;

        // The long arguments are cast to int, because System.Version takes int parts.
        var target = new System.Version((int)major, (int)minor, (int)build);
        return sourceVersion < target;
    }

    /// <summary>
    /// Missing files are skipped without an entry. FileShare.ReadWrite lets the file be read while
    /// another handle still has it open for writing, such as the active log.
    /// </summary>
    private static void AddArchiveEntryFromFile(ZipArchive archive, string entryName, string path)
    {
        if (!File.Exists(path))
            return;

        using Stream entryStream = archive.CreateEntry(entryName).Open();
        using FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fileStream.CopyTo(entryStream);
    }
    #endregion
}
