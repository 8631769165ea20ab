/*
 * Enumerates the events the program can report, from start-up and saving through sockets, exchange
 * replies, order rejections and rendering statistics. Each member carries an AppNotificationInfo
 * attribute, except the extra names in the closing block. The attribute's arguments give a
 * severity value, a group value and a text template with named holes in braces; many members add a
 * key string and an empty trailing string. No member states its number, so each takes the previous
 * value plus one, counting from zero at the first member. The closing block then points extra
 * names at values already defined, so several names can share one number.
 */
namespace TradeApp.Models.Notification;

public enum AppNotification
{
    /// <summary>
    /// Members have no written values, so this first one is 0, ReLaunchApp is 1 and the chart
    /// time-frame entry is 2. Every member counts on from the one before it. Moving, inserting or
    /// deleting a member anywhere above the end changes the number of each member after it, while
    /// names and texts stay the same. Any code or data that keeps these members as numbers rather
    /// than as names would then point at a different member.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App started. Version: {version} OS: {os}")]
    LaunchApp,

    /// <summary>
    /// Uses the same {version} and {os} holes as the start entry above, and only the word restarted
    /// differs. The two can therefore be told apart by their text as well as by member.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App restarted. Version: {version} OS: {os}")]
    ReLaunchApp,

    /// <summary>
    /// Error severity in the Exchange group, unlike the Info and System entries around it, so where
    /// an entry sits in the enum says nothing about its group or severity. The holes {symbol} and
    /// {tf} are only text inside a constant string, and nothing in the enum checks that a caller
    /// supplies a value for each.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Wrong TF for Symbol: {symbol} TF: {tf}")]
    ChartTimeeFrameError,

    /// <summary>
    /// Although it carries a stack trace, this entry is Info, not Error. Severity comes only from
    /// the first attribute argument and never from the wording, so changing an entry's severity
    /// means editing that argument alone.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Stack trace: {trace}")]
    StackTrace,

    /// <summary>
    /// The three shutdown entries below differ in severity: the normal shutdown and the restarting
    /// one are Info, and the emergency one is Error. None of the three has a hole, so each logs a
    /// fixed sentence.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App normal shutdown")]
    AppClosedNormal,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "App emergency shutdown")]
    AppClosedEmergency,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App is restarting")]
    AppClosedWithRestartingRequire,

    /// <summary>
    /// Entries start taking three strings here: the sentence, a second string that is a single word
    /// ending in Notification, and an empty third one. The second string holds no holes in most
    /// entries, and changing it does not change the sentence. Two entries can share a sentence yet
    /// differ in this word, or the reverse, as later pairs show.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Layout saved", "LayoutSavedNotification", "")]
    LayoutSaved,

    /// <summary>
    /// The sentence argument is empty, so this entry has no text of its own and only its key string
    /// sets it apart. The same empty-sentence shape recurs for the theme-export error, the
    /// report-export entries and the chart-theme export entries further down.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "DOMThemeExportedNotification", "")]
    DOMThemeExported,

    /// <summary>
    /// The plural and singular import entries sit side by side, each with its own sentence and key.
    /// The closing alias block gives this plural one a second name, DOMThemeListImported, which
    /// shares its number.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "DOM themes imported", "DOMThemesImportedNotification", "")]
    DOMThemesImported,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "DOM theme imported", "DOMThemeImportedNotification", "")]
    DOMThemeImported,

    /// <summary>
    /// The lifecycle and listen-key entries use Debug severity, and each has an {exchangeName}
    /// hole. The attach and detach pair add {listenKey}, and their texts differ only in to and
    /// from, which mirrors the pair of member names.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Lifecycle for exchange {exchangeName} started")]
    LifecycleLaunched,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Lifecycle for exchange {exchangeName} disposing")]
    LifecycleDisposing,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Lifecycle for exchange {exchangeName} disposed")]
    LifecycleDisposed,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Listen key {listenKey} attached to {exchangeName} lifecycle")]
    LifecycleAttachListenKey,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Listen key {listenKey} detached from {exchangeName} lifecycle")]
    LifecycleDetachListenKey,

    /// <summary>
    /// {State} and {Source} begin with capitals, while the holes above begin in lower case. Hole
    /// names are plain text inside the braces, so renaming one changes the template itself and not
    /// just a label beside it.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkey manager status: {State} from {Source}")]
    HotkeysStateChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkeys set to default")]
    HotkeysDefaults,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkeys cleared")]
    HotkeysCleared,

    /// <summary>
    /// The executed, in-use and assigned entries share {HotKeyCombination}, and two of them also
    /// carry {CommandName}. In the executed and assigned texts the two holes sit on either side of
    /// a spaced colon, as in Command executed: X : Y.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Command executed: {CommandName} : {HotKeyCombination}")]
    HotkeysCommandExecuted,

    /// <summary>
    /// The text reports the combination as already in use, which is the case this member names as
    /// not set. Its only hole is {HotKeyCombination}, and it has no {CommandName}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkey in use: {HotKeyCombination}")]
    HotkeysNotSetted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkey assigned to command: {CommandName} : {HotKeyCombination}")]
    HotkeysSetted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkeys loading started")]
    HotkeysLoadingStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Hotkeys loaded")]
    HotkeysLoadingCompleted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Update canceled by user")]
    UpdateCanceledByUser,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Update downloaded: {version}")]
    UpdateDownloaded,

    /// <summary>
    /// The connection entries from here use the Network group. The four market data entries run
    /// connecting, connected, disconnecting and disconnected, are all Info, and each has one
    /// {Exchange} hole.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connecting to {Exchange} market data")]
    MarketDataConnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connected to {Exchange} market data")]
    MarketDataConnected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnecting {Exchange} market data")]
    MarketDataDisconnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnected {Exchange} market data")]
    MarketDataDisconnected,

    /// <summary>
    /// {Attempt} is the only retry counter in this connect group and appears in parentheses at the
    /// end. The connected and disconnect entries below drop it and keep only {Exchange} and
    /// {ExchangeType}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connecting to {Exchange} ({ExchangeType}) exchange ({Attempt})")]
    ExchangeConnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnecting from {Exchange} ({ExchangeType}) exchange")]
    ExchangeDisconnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connected to {Exchange} ({ExchangeType})")]
    ExchangeConnected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnected {Exchange} ({ExchangeType})")]
    ExchangeDisconnected,

    /// <summary>
    /// Warning severity in the System group, with one {event} hole in parentheses. The other
    /// REST-related entries later in the enum sit in the Debug or Network groups instead.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "REST service disposed ({event})")]
    RestServiceDisposed,

    /// <summary>
    /// Unlike the connect entries above, which use {Exchange}, this one names the connection with
    /// {ConnectionName} and adds {ProxyType} for the proxy mode.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connection {ConnectionName} ({ExchangeType}) connected via proxy in {ProxyType} mode")]
    ExchangeConnectedViaProxy,

    /// <summary>
    /// This variant puts {SymbolTitle} ahead of the {Setting} and {NewValue} holes that the plain
    /// trading-setting entry below also uses. The loaded entry after that keeps both holes but
    /// joins them with a dash.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "{SymbolTitle} trading setting {Setting} updated to {NewValue}")]
    DomTradingSettingChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Trading setting {Setting} updated to {NewValue}")]
    TradingSettingChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Trading setting loaded: {Setting} - {NewValue}")]
    TradingSettingsLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App closing")]
    AppClosing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App closed without curInst")]
    AppClosedWithoutCurrentInstance,

    /// <summary>
    /// A run of pairs follows that reports saving and saved for each store. In the first few pairs
    /// the saved entry is listed before its saving entry, and from the layout pair on the saving
    /// entry comes first. Only their numbers depend on that order, not what they report.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ConfigManager saved")]
    ConfigManagerSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ConfigManager saving")]
    ConfigManagerSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "GlobalConfig saved")]
    GlobalConfigSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "GlobalConfig saving")]
    GlobalConfigSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProxiesConfig saved")]
    ProxiesConfigSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProxiesConfig saving")]
    ProxiesConfigSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ExchangeStorage saved")]
    ExchangeStorageSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ExchangeStorage saving")]
    ExchangeStorageSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "UserConnections saved")]
    UserConnectionsSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "UserConnections saving")]
    UserConnectionsSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "HotKeysManager saved")]
    HotkeysManagerSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "HotKeysManager saving")]
    HotkeysManagerSaving,

    /// <summary>
    /// The only entry of this save run with a hole, {path}, which tells where the layout is being
    /// written. The LayoutSaved entry near the top has no matching hole and a key string instead.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Layout saving to {path}")]
    LayoutSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProgramCore saving")]
    ProgramCoreSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProgramCore saved")]
    ProgramCoreSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProgramCore disposing")]
    ProgramCoreDisposing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProgramCore disposed")]
    ProgramCoreDisposed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingCore saving")]
    TradingCoreSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingCore saved")]
    TradingCoreSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingCore disposing")]
    TradingCoreDisposing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingCore disposed")]
    TradingCoreDisposed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingSystem saving")]
    TradingSystemSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "TradingSystem saved")]
    TradingSystemSaved,

    /// <summary>
    /// Two start entries: the plain one has no hole, and the one after it adds {args}. They are
    /// separate members, so whichever is raised decides whether the arguments show.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App starting")]
    AppLaunching,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App starting with {args}")]
    AppLaunchingWithArgs,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "User layout loading")]
    UserLayoutLoading,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "User layout loaded")]
    UserLayoutLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App layout resetting")]
    AppLayoutReseting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App layout reseted")]
    AppLayoutReseted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "DOM global settings saving")]
    DOMGlobalSettingsSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "DOM global settings saved")]
    DOMGlobalSettingsSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Price levels settings saving")]
    PriceLevelsSettingsSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Price levels settings saved")]
    PriceLevelsSettingsSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Workspace saving")]
    WorkspaceSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Workspace saved")]
    WorkspaceSaved,

    /// <summary>
    /// The exchange save and load entries carry a {type} hole and sit in the System group. By
    /// contrast, the exchange connection entries above carry {Exchange} and {ExchangeType} and sit
    /// in the Network group.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange {type} saving")]
    ExchangeSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange {type} saved")]
    ExchangeSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange {type} loading")]
    ExchangeLoading,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange {type} loaded")]
    ExchangeLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Config manager loading")]
    ConfigManagerLoading,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Config manager loaded")]
    ConfigManagerLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange storage loading")]
    ExchangeStorageLoading,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Exchange storage loaded")]
    ExchangeStorageLoaded,

    /// <summary>
    /// This is the loading/loaded pair for "Braroro lk". The log text uses lowercase "lk" while the
    /// member name uses "LK".
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Braroro lk loading")]
    BraroroLKLoading,

    /// <summary>
    /// With ExchangeStorageLoaded at 83 and the entry above at 84, this member is 85. The summary
    /// comment above the previous entry takes no number, since only members count.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Braroro lk loaded")]
    BraroroLKLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App initializing")]
    AppInitialization,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App initialized")]
    AppInitialized,

    /// <summary>
    /// The restoring, restored and backup-created entries are all Info with no holes. The actual
    /// failure cases, such as rollback and recovery failures, are separate Error members further
    /// down.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Restoring settings from backup")]
    SettingsFromBackupRestoring,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Restored settings from backup")]
    SettingsFromBackupRestored,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Settings backup created")]
    SettingsBackupCreated,

    /// <summary>
    /// The three save-cancelled entries cover ProgramCore, ExchangeStorage and ConfigManager. Each
    /// is a distinct value from the saving and saved pair of the same store, so a cancelled save
    /// logs neither of those.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ProgramCore save cancelled")]
    ProgramCoreSaveCancelled,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ExchangeStorage save cancelled")]
    ExchangeStorageSaveCancelled,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "ConfigManager save cancelled")]
    ConfigManagerSaveCancelled,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Volume settings for {SymbolName} updated to:\r\n1. {Volume1};\r\n2. {Volume2};\r\n3. {Volume3};\r\n4. {Volume4};\r\n5. {Volume5}.")]
    VolumeSettingChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Volume settings {SymbolName} loaded:\r\n1. {Volume1};\r\n2. {Volume2};\r\n3. {Volume3};\r\n4. {Volume4};\r\n5. {Volume5}.")]
    VolumeSettingLoaded,

    /// <summary>
    /// Only the recovering entry names the database with {fileName}, while the recovered entry has
    /// no hole. A failed recovery is the separate Error member DBRecoveringFailed.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Database {fileName} recovering")]
    DBRecovering,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Database recovered")]
    DBRecovered,

    /// <summary>
    /// The texts of these four entries say Secdata while the member names say Credentials. A search
    /// of logged text by member name therefore finds none of them, and neither does a search of the
    /// enum by text.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Secdata saving")]
    CredentialsSaving,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Secdata saved")]
    CredentialsSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Secdata loading")]
    CredentialsLoading,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Secdata loaded")]
    CredentialsLoaded,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Splash closing")]
    SplashClosing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Splash closed")]
    SplashClosed,

    /// <summary>
    /// The unhandled-exception and render-error texts are fixed, and no hole names the exception.
    /// Any detail about it cannot pass through this template.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Unhandled exception")]
    UnhandledException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Unhandled task exception")]
    UnhandledTaskException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "AppRenderError")]
    RenderError,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Localization package for {parameter1} is invalid")]
    LocalizationPackageIncorrect,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Argument count mismatch ({@args}) for user notification pattern {pattern}")]
    WrongUserNotificationArgsCount,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Unable to find host for user notifications")]
    UserNotificationHostNotFound,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Document initialization error")]
    DocumentInitializationFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Control template for {dataType} not found")]
    NotFoundDocumentTemplateControl,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Control for view model {viewModel} not found")]
    NotFoundDocumentControl,

    /// <summary>
    /// Severity is Info although the member names an exception. The empty sentence leaves the key
    /// string as the only text that sets this entry apart from the exported entry above.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "DOMThemeExportExceptionNotification", "")]
    DOMThemeExportException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "UI exception during save/load")]
    SaveLoadDialogException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Exception during layout restore")]
    LayoutRestoreException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Exception during layout reset")]
    LayoutResetException,

    /// <summary>
    /// The single-theme failure carries {theme} and no key, while the plural failure below has a
    /// fixed sentence and a key. The chart-theme entries further down repeat this split.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "DOM theme import failed: {theme}")]
    DOMThemeImportException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "DOM themes failed to import", "DOMThemesImportExceptionNotification", "")]
    DOMThemesImportException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Saving config to DB failed")]
    DBSavingConfigError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Saving layout to DB failed")]
    DBSavingLayoutError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Set up owner for symbol {symbol}")]
    SymbolOwnerNotInitialized,

    /// <summary>
    /// Error severity, with {key} and {exchangeName}. The Network entries for recreating an expired
    /// key come later and use {key} and {expiredKey} for the same kind of value.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Listen key {key} from expired event for {exchangeName} not registered in LifeCycle")]
    ExpiredKeyMissing,

    /// <summary>
    /// Debug severity, although it reports a missing signature provider. {baseURL} is the only
    /// hole, and it is written with URL in capitals.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "REST signature provider missing for signed calls. URL: {baseURL}")]
    RestSignatureNotProvided,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Cache processing exception")]
    CacheException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Cache messagse processing exception")]
    MessagesCacheException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart load exception")]
    ChartLoadError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart exception")]
    ChartError,

    /// <summary>
    /// The chart script entries differ by severity: the error one is Error with {errorMessage}, and
    /// the console one below is Info with {message}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart JS error: {errorMessage}")]
    ChartJSError,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Chart JS info: {message}")]
    ChartJSConsole,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Symbol debug info: {message}")]
    SymbolInfo,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart wrapper exception")]
    ChartWrapperErrorError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart browser exception")]
    ChartBrowserError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Chart browser bus exception")]
    ChartBrowserBusError,

    /// <summary>
    /// The member name ends in Error, but the severity argument is Debug. As everywhere, only that
    /// argument sets the level.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Chart symbol change before requests are finished")]
    ChartRequestsCancellationError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Update downloading error")]
    UpdateDownloadingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Updating error")]
    UpdatingException,

    /// <summary>
    /// The text ends with a full stop after the closing brace of {value}. Both holes are set off
    /// with commas inside one sentence.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Cannot map enum value. EnumType: {enumType}, Value: {value}.")]
    EnumMappingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Loading config from DB failed")]
    DBLoadingConfigError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to serialize drawing object")]
    DrawingObjectJsonException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "SoundsProvider issue with file: {filePath}")]
    SoundProviderIssue,

    /// <summary>
    /// A Warning with a key string and no hole. The upload-rejection entry further down covers the
    /// same upload case with a {reason} hole and no key.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Sound upload rejected: file cannot be played by the current audio engine.", "SoundUploadFileCannotPlayNotification", "")]
    SoundUploadFileCannotPlay,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Sounds init: {detail}")]
    SoundsInitializationDiagnostic,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Failed to write sounds marker file: {markerPath}")]
    SoundsMarkerWriteFailed,

    /// <summary>
    /// The attempt entry below puts the symbol in single quotes and adds {attempt} in parentheses.
    /// This first entry has neither, though both carry {reason}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "{symbol} orderbook restore started: {reason}")]
    OrderBookResotre,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "'{symbol}' orderbook start restore: {reason} (Attempt: {attempt})")]
    OrderBookResotreAttempt,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to save exchange connections to DB")]
    DBSavingExchangeConnectionsError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Set cursor exception")]
    CursorException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "SupReportExportedNotification", "")]
    SupReportExportedNotification,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "SupReportExportExceptionNotification", "")]
    SupReportExportException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to save hotkeys")]
    DBSavingHotkeysError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to save TradingSystem")]
    DBSavingTradingSystemError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to copy dir {dir}")]
    DirCopyException,

    /// <summary>
    /// Not every key string ends in Notification. This one and several later ones, such as the auth
    /// keys for an unavailable server and the RMS block keys, are plain words.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to start global hook", "FailedStartingGlobalHook", "")]
    GlobalHandleHotkeysError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Avalonia engine exception")]
    AvaloniaException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to load layout")]
    DBLoadingLayoutError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to rollback database {type}")]
    RollbackException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Cant save to DB, disk is full", "DiskIsFullNotification", "")]
    DiskIsFull,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to save account data to DB")]
    DBSavingAccountError,

    /// <summary>
    /// {dataType} in parentheses is shared with the DB cache loading failure further down. The save
    /// and remove failures for account data have no hole.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to load account data from DB ({dataType})")]
    DBLoadingAccountError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to remove account data from DB")]
    DBRemovingAccountError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to open DB connection")]
    DBOpenConnectionError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to transfer account data from old DB")]
    DBTransferOldAccountError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to recover DB")]
    DBRecoveringFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Secdata saving exception")]
    CredentialsSavingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Secdata loading exception")]
    CredentialsLoadingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Couldnt find splash launcher")]
    SplashNotFound,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Splash permission issue")]
    SplashPermissionIssue,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Splash launching exception")]
    SplashLaunchException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Splash closing exception")]
    SplashClosingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Static brush {brushName} is not found")]
    BrushMissing,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Static color {colorName} is not found")]
    ColorMissing,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to load DB cache ({dataType})")]
    DBLoadingCacheError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to archive file {fileName}")]
    ArchiveFileException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Error on DOM init quotes: {infoString}")]
    DOMInitQuotesError,

    /// <summary>
    /// The text writes ms straight after {stoptime}, so the value reads as milliseconds: 1500 shows
    /// as (1500ms). The symbol is in single quotes, as in the continue entry below.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "'{symbol}' orderbook stops updating due to ratelimits ({stoptime}ms)")]
    OrderBookStopsUpdating,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "'{symbol}' orderbook continues updating")]
    OrderBookContinuesUpdating,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Position {symbol} closed via table")]
    PositionCloseViaTable,

    /// <summary>
    /// The Auth group starts here. This entry's sentence is identical to the member name, so its
    /// text matches the name rather than a sentence.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, "AppAuthEmptyCredentials")]
    AppAuthEmptyCredentials,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, "Public and/or private key not specified for exchange authorization ({ExchangeName})")]
    ExchangeAuthEmptyCredentials,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Auth, "Empty URL of the auth server")]
    AppAuthEmptyDomain,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "Auth server returned wrong response: {@parameter1}")]
    AppAuthResponseException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "App auth request content type not supported")]
    AppAuthContentType,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "App auth timeout")]
    AppAuthTimeout,

    /// <summary>
    /// The key string repeats the member name, and the sentence reads Unknown auth error.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "Unknown auth error", "AppAuthUnknownException", "")]
    AppAuthUnknownException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "Invalid JSON response from auth server")]
    AppAuthInvalidJson,

    /// <summary>
    /// The key string, AppAuthServerNotAvailable, does not match the member name. A search for the
    /// member name among keys will not find it.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, "Auth server no response", "AppAuthServerNotAvailable", "")]
    AppAuthNoResponse,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, "Wrong auth credentials")]
    AppAuthWrongCredentials,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, "CNG Key Isolation Windows Service is disabled", "AppAuthCNGStopped", "")]
    AppAuthCNGStopped,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Auth, ".net runtime files not found", "AppAuthBrokenRuntime", "")]
    AppAuthBrokenRuntime,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Auth, "User {uid} is authorized")]
    AppAuthAuthorized,

    /// <summary>
    /// Here the key-like word is the first string and the second is empty, while entries such as
    /// the no-network entry put a sentence first and a key second. Code that reads these positions
    /// gets this word in the sentence slot for this entry.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "ReconnectionNotification", "")]
    TotalReconnecting,

    /// <summary>
    /// The four connection entries by type carry {Exchange}, {SymbolType} and {connectionName} in
    /// different orders. The connecting and connected texts use for and connection, and the
    /// disconnect texts use from.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connecting to {Exchange} for {SymbolType} connection {connectionName}")]
    UserConnectionByTypeConnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Connected to {Exchange} for {SymbolType} connection {connectionName}")]
    UserConnectionByTypeConnected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnecting {SymbolType} connection {connectionName} from {Exchange}")]
    UserConnectionByTypeDisconnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Disconnected {SymbolType} connection {connectionName} from {Exchange}")]
    UserConnectionByTypeDisconnected,

    /// <summary>
    /// The recreating entry has {key}, and the recreated entry below has {expiredKey} and {newKey}.
    /// Both are Debug in the Network group.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Recreating expired key {key} for {exchangeName}")]
    ExpiredKeyRecreating,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Expired key {expiredKey} replaced with new key {newKey} for {exchangeName}")]
    ExpiredKeyRecreated,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Listen key {key} created for connection {connection} on {exchangeName}")]
    ListenKeyCreated,

    /// <summary>
    /// {exchangeType}.{symbolType} joins two holes with a dot and no spaces, so two values such as
    /// A and B read as A.B.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Failed to get auth/subscribe confirmation from {exchangeType}.{symbolType}")]
    SocketSubscriptionFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Trying to resubscribe {exchangeType} socket. Attempt: {attempts}")]
    SocketSubscriptionResend,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "{exchangeType} socket authorization rejected by exchange: {message}")]
    SocketAuthRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "{exchangeType} socket subscription rejected by exchange: {message}")]
    SocketSubscriptionRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "No network connection", "ServerNotAvailableNotification", "")]
    ServerNotAvailable,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Proxy server ({proxy}) unavailable", "ProxyNotAvailableNotification", "")]
    ProxyNotAvailable,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "No connection to server: {url}")]
    PingableNoConnection,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Unknown connection exception", "UnknwownConnectionExceptionNotification", "")]
    UnknownConnectionException,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Connection {@connection} not authorized on {exchange}")]
    ConnectionNotAuthorized,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Connection {@connection} already authorized on {exchange}")]
    ConnectionAlreadyAuthorized,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "{SymbolType}.{Exchange} failed to connect to socket with listen key: {@listenKey}")]
    UserConnectionByTypeUserStreamConnectionFailed,

    /// <summary>
    /// Most of the exchange failure entries from here use {Exchange}.{SymbolType}.{Title} with dots
    /// between the holes. They are Error severity, except that this one and the funding-sync one
    /// are Warning.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Failed to obtain connection to {Exchange}.{SymbolType}.{Title}")]
    UserConnectionByTypeCantConnect,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to ping {Exchange}.{SymbolType}.{Title}")]
    ExchangePingFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to obtain server time for {Exchange}.{SymbolType}.{Title}")]
    ExchangeServerTimeFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to ping the listen key for {Exchange}.{SymbolType}.{Title}")]
    ExchangePingListenKeyFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to close the listen key for {Exchange}.{SymbolType}.{Title}")]
    ExchangeCloseListenKeyFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to create listen key for {Exchange}.{SymbolType}.{Title}")]
    ExchangeCreateListenKeyFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to obtain symbols for {Exchange}.{SymbolType}.{Title}")]
    ExchangeGetSymbolsFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Failed to synchronize funding for {Exchange}.{SymbolType}.{Title}")]
    ExchangeFundingSyncFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load order book for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadOrderBookFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load account information for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadAccountFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load fee rates information for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadFeeRatesFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load permissions for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadPermissionsFailed,

    /// <summary>
    /// Unlike its neighbours, this entry leaves out {SymbolType}, so its text reads
    /// {Exchange}.{Title}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load account type information for {Exchange}.{Title}")]
    ExchangeLoadAccountTypeFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load open orders for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadOpenOrdersFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load positions for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadPositionsFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to close {@order} for {Exchange}.{SymbolType}.{Title}")]
    ExchangeCancelOrderFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to modify {@order} for {Exchange}.{SymbolType}.{Title}")]
    ExchangeModifyOrderFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Bad socket message: {message}")]
    BadSocketMessage,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to connect {providerName}.{symbolType} market data provider")]
    MarketDataProviderConnectionError,

    /// <summary>
    /// The Prop entries are mostly Debug with key-value texts separated by semicolons. {symbolId}
    /// and {sequence} recur across them.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop market-data subscription changed. SymbolID: {symbolId}; flags: {flags}; order-book consumers: {orderBookConsumers}; trade consumers: {tradeConsumers}")]
    PropMarketDataSubscriptionChanged,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Prop market-data subscription rejected. Symbol: {symbol}; requested streams: {subscriptionTypes}")]
    PropMarketDataSubscriptionRejected,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop market-data stream observed. SymbolID: {symbolId}; data type: {dataType}; sequence: {sequence}; symbol registered: {isRegistered}")]
    PropMarketDataStreamObserved,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop tick was not applied. SymbolID: {symbolId}; sequence: {sequence}; status: {status}")]
    PropTickNotApplied,

    /// <summary>
    /// The texts of these four entries follow a tick through published, received, dequeued and
    /// added in the DOM, and they appear in that order in the enum. Each text says First, which the
    /// enum itself does not enforce.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "First Prop tick published. SymbolID: {symbolId}; sequence: {sequence}; time: {time}; price: {price}; quantity: {quantity}; side: {side}")]
    PropTickPublished,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "First Prop tick received by DOM. Symbol: {symbol}; listener hash: {listenerHash}; tick hash: {tickHash}; channel initialized: {channelInitialized}; price: {price}; quantity: {quantity}")]
    PropTickReceivedByDom,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "First Prop tick dequeued by DOM. Symbol: {symbol}; listener hash: {listenerHash}; tick hash: {tickHash}; price: {price}; quantity: {quantity}")]
    PropTickDequeuedByDom,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "First Prop tick added to DOM. Symbol: {symbol}; deals: {dealCount}; price: {price}; quantity: {quantity}")]
    PropTickAddedToDom,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to process Prop tick in DOM")]
    PropTickDomProcessingError,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop Trading Service receive task stopped while resetting the connection")]
    PropTradingConnectionResetException,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop history request sent. RequestID: {requestId}; data type: {dataType}; SymbolID: {symbolId}; cycle base: {cycleBase}; cycle repeat: {cycleRepeat}; dates: {dates}")]
    PropHistoryRequestSent,

    /// <summary>
    /// This template has eleven holes: {requestId} through {dataPrefix}, with a semicolon after
    /// each field except the last.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop history response received. RequestID: {requestId}; data type: {dataType}; failed: {isFailure}; empty: {isEmpty}; total parts: {totalParts}; part: {partNumber}; cached: {isCached}; date: {date}; hash: {hash}; bytes: {dataLength}; data prefix: {dataPrefix}")]
    PropHistoryResponseReceived,

    /// <summary>
    /// A Warning, unlike the Debug request and response entries around it. It keeps only
    /// {requestId}, {dataType} and {partNumber}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Unmatched Prop history response. RequestID: {requestId}; data type: {dataType}; part: {partNumber}")]
    PropHistoryUnknownResponse,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop history dates selected. SymbolID: {symbolId}; interval: {interval}; cycle base: {cycleBase}; cycle repeat: {cycleRepeat}; available: {availableCount}; selected: {selectedCount}; start: {start}; end: {end}")]
    PropHistoryDatesSelected,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Prop history bars decoded. SymbolID: {symbolId}; interval: {interval}; count: {count}; first: {first}; last: {last}")]
    PropHistoryBarsDecoded,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to process Prop History Service response")]
    PropHistoryProcessingError,

    /// <summary>
    /// The disconnection failure mirrors the connection failure above with the same
    /// {providerName}.{symbolType} pair.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to disconnect {providerName}.{symbolType} market data provider")]
    MarketDataProviderDisconnectionError,

    /// <summary>
    /// Klines adds {intervalType} ahead of the exchange triple. The ticks entry below has no extra
    /// hole, and the trades entry adds {symbol}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load klines data {intervalType} for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadKlinesFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load ticks data for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadTicksFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load trade data {symbol} for {Exchange}.{SymbolType}.{Title}")]
    ExchangeLoadTradesFailed,

    /// <summary>
    /// The two credential-character entries each have their own key. Aliases in the closing block
    /// point at both of them, so code using either alias gets these attributes' texts only through
    /// the value.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "API key contains incorrect chars", "IncorrectCredentialCharsNotification", "")]
    IncorrectCredentialChars,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "API key/passphrase contains incorrect chars", "IncorrectCredentialCharsWithPassphraseNotification", "")]
    IncorrectCredentialCharsWithPassphrase,

    /// <summary>
    /// The same word is passed as both the sentence and the key string.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "TooManyRequestsWebAppException", "TooManyRequestsWebAppException", "")]
    TooManyRequestsWebAppException,

    /// <summary>
    /// The socket entries from here take {socketId}, and most lifecycle steps are Debug. Connected
    /// and closed are Info, while the failure, exception and loop-stopped cases are Error.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} connecting")]
    SocketConnecting,

    /// <summary>
    /// The :F1 suffix inside the braces is a .NET numeric format for one decimal place, so 1.26
    /// seconds would show as 1.3 sec where that format is applied.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Socket {socketId} connected to {URI} in {elapsed:F1} sec")]
    SocketConnected,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Socket {socketId} connection failed after {elapsed:F1} sec")]
    SocketConnectionFailed,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} starting processing stream")]
    SocketStartingProcessingStream,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} processing stream finished")]
    SocketFinishProcessingStream,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} stream processing state is changed: {prevState} -> {newState}")]
    SocketStreamProcessingStateChanged,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} attempting to reconnect")]
    SocketReconnectionAttempt,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} reconnect URI set to {ReconnectUri}")]
    SocketSetReconnectionUri,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} send loop finished")]
    SocketSendLoopFinished,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Socket {socketId} send loop stopped with exception")]
    SocketSendLoopStoppedWithException,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} receive loop finished")]
    SocketReceiveLoopFinished,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Socket {socketId} receive loop stopped with exception")]
    SocketReceiveLoopStoppedWithException,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} starting task for checking no data received in {timeout}")]
    SocketStartingTimeoutCheckTask,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Socket {socketId} no data received for {timeout}, reconnecting socket")]
    SocketTimeoutReconnect,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Socket {socketId} reconnection requested")]
    SocketReconnectionRequested,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} closing")]
    SocketClosing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Socket {socketId} closed")]
    SocketClosed,

    /// <summary>
    /// CloseAsync() is written inside the text as literal characters, and the parentheses are not
    /// holes.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} CloseAsync() is waiting for existing close task to complete")]
    SocketCloseWaitingForAlreadyClosing,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} CloseAsync() socket is not open")]
    SocketCloseIsNotOpened,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} disposing")]
    SocketDisposing,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} disposed")]
    SocketDisposed,

    /// <summary>
    /// The backticks around Close are literal characters in the text. The close-confirmation entry
    /// below adds only the words about confirming the app's own close request.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} received `Close` message, {CloseStatus}, {CloseStatusDescription}")]
    SocketReceivedCloseMessage,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Socket {socketId} received `Close` message confirming app close request, {CloseStatus}, {CloseStatusDescription}")]
    SocketReceivedCloseConfirmation,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Socket {socketId} discard incomplete message")]
    SocketDiscardIncompleteMessage,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Socket {socketId} for {URI} raised exception")]
    SocketException,

    /// <summary>
    /// These two use lower-case {exchange}.{exchangeName}, unlike the {Exchange} spelling of the
    /// failure entries above.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "{exchange}.{exchangeName} failed to place the order {@order}")]
    ExchangePlaceOrderFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "{exchange}.{exchangeName} failed to close orders for {symbol}")]
    ExchangeCancelAllOrdersFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Listen key auth for {exchange}.{symbolType} started")]
    ListenKeyAuthorizationStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Listen key auth for {exchange}.{symbolType} finished")]
    ListenKeyAuthorizationAuthorized,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Listen key auth for {exchange}.{symbolType} failed")]
    ListenKeyAuthorizationFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Symbol {@symbol} is not trading: ({@exception})", "ExchangeMarketClosedNotification", "")]
    ExchangeMarketClosed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Symbol is closed: {@order}", "ExchangeSymbolClosedNotification", "")]
    ExchangeSymbolClosed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Symbol trading disabled: {@order}", "ExchangeSymbolTradingUnavailableNotification", "")]
    ExchangeSymbolTradingUnavailable,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "This IP in exchange black list")]
    ExchangeIpBlackList,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Trading is disabled for {Exchange}.{SymbolType}.{connectionName}.", "UserConnectionByTypeAccountCantTradeNotification", "")]
    UserConnectionByTypeAccountCantTrade,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "API-key format invalid: {apiKey}", "ExchangeAPIKeyInvalidFormatNotification", "")]
    ExchangeAPIKeyInvalidFormat,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Invalid API key: {apiKey}", "ExchangeInvalidAPIKeyNotification", "")]
    ExchangeInvalidAPIKey,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "u_id is required!", "ExchangeBrowserTokenRequiredNotification", "")]
    ExchangeBrowserTokenRequired,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Invalid passphrase for API key: {apiKey}", "ExchangeInvalidPassPhraseNotification", "")]
    ExchangeInvalidPassPhrase,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "The account has trading ability disabled: ({@exception})")]
    ExchangeTradingDisabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Account does not have permission to trade on ({symbol}): ({@exception})", "ExchangeSymbolTradingDisabledNotification", "")]
    ExchangeSymbolTradingDisabled,

    /// <summary>
    /// Only two strings follow the group here, and the second is a key, so this entry lacks the
    /// empty third string most keyed entries add. The voices entries further down also pass two
    /// strings, but theirs are a sentence and an empty string.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Haven't enabled Cross Margin Trading yet on exchange", "ExchangeCrossMaginDisabledNotification")]
    ExchangeCrossMarginDisabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Cross Margin Trading not yet supported by the selected coin")]
    ExchangeCrossMarginForCoinDisabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Exchange {exchange} restricted location", "ExchangeRestrictedAreaNotification", "")]
    ExchangeRestrictedArea,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "User account not found", "ExchangeFuturesAccountNotCreatedNotification", "")]
    ExchangeFuturesAccountNotCreated,

    /// <summary>
    /// {exchangeExceptionCode} is the only detail this entry passes on, and it appears after Code:
    /// at the end.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Exchange returns unspecified exception. Code: {exchangeExceptionCode}", "ExchangeReturnExceptionNotification", "")]
    ExchangeUnspecifiedError,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Timestamp for this request is outside of the recvWindow: ({@exception}) for request {@request}", "ExchangeInvalidTimestampNotification", "")]
    ExchangeInvalidTimestamp,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Signature for this request is not valid", "ExchangeInvalidSignatureNotification", "")]
    ExchangeInvalidSignature,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Exchange server timeout", "ExchangeTimeoutNotification", "")]
    ExchangeTimeout,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Too many requests to exchange is queued: ({@exception})")]
    ExchangeTooManyRequests,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Exchange server is currently overloaded with other requests: ({@exception})", "ExchangeServerBusyNotification", "")]
    ExchangeServerBusy,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Exchange server internal error", "ExchangeServerErrorNotification", "")]
    ExchangeServerError,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "This listenKey does not exist", "ExchangeListenKeyErrorNotification", "")]
    ExchangeListenKeyError,

    /// <summary>
    /// The dash in this text and the next is an en dash, not an ASCII hyphen. A text search for a
    /// plain hyphen won't match either one.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Requests to the exchange not allowed – connection not established")]
    ExchangeNotConnected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Requests to the exchange not allowed – connection not found")]
    ConnectionNotFound,

    /// <summary>
    /// Error severity in the Exchange group, with {subscriptionType} and then
    /// {providerType}.{symbolType}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Subscription {subscriptionType} not possible. {providerType}.{symbolType} market data not connected")]
    SubscriptionNotPossible,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "{Exchange}.{SymbolType}.{connectionName} failed to obtain listen key")]
    UserConnectionByTypeListenKeyNotObtained,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Exchange, "Symbol {symbol} subscription {subscriptionType} does not exist")]
    SubscriptionNotExist,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Exchange, "Url for subscription {subscriptionType} not set")]
    SubscriptionUrlNotSet,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Exchange, "Received {exchange} trade with unsupported symbol: {@trade}")]
    ExchangeTradeMissingSymbol,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Received {exchange} order with unsupported symbol: {@order}")]
    ExchangeOrderMissingSymbol,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Received {exchange} order with unsupported TimeInForce: {@order}")]
    ExchangeOrderNotSupportedTimeInForce,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Received {exchange} order with unsupported order type: {@order}")]
    ExchangeOrderNotSupportedType,

    /// <summary>
    /// The Trading group starts here with order and account rejections, nearly all Warning with
    /// keys.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Orders position side does not match users setting", "ExchangeHedgeModeErrorNotification", "")]
    ExchangeHedgeModeError,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Reach max stop order limit", "ExchangeMaxStopOrderLimitNotification", "")]
    ExchangeMaxStopOrderLimit,

    /// <summary>
    /// At 317, this is the value that four names in the closing block also take. Any of those five
    /// names refers to this one attribute.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Couldnt deserialize message {messageType}: {messageData}")]
    DeserializationIssue,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Couldnt restore position for trades: {symbolName}")]
    RestorePositionTradeFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Quantity is too high, too low, and/or not following step size rule for order: {@order}", "ExchangeLotFilterNotification", "")]
    ExchangeLotFilter,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Quantity less than min quantity for order: {@order}", "ExchangeMinLotFilterNotification", "")]
    ExchangeMinLotFilter,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Price is too high, too low, and/or not following tick size rule for the order: {@order}", "ExchangePriceFilterNotification", "")]
    ExchangePriceFilter,

    /// <summary>
    /// The up and down price entries pass an empty key string, unlike the general price filter
    /// above, which has its own key.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Price is too high for order: {@order}", "", "")]
    ExchangeUpPriceFilter,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Price is too low for order: {@order}", "", "")]
    ExchangeDownPriceFilter,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop price is too high, too low, and/or not following the tick size rule for order: {@order}", "ExchangeStopPriceFilterNotification", "")]
    ExchangeStopPriceFilter,

    /// <summary>
    /// This entry and the next have the same sentence and differ only in the key string, so they
    /// can be told apart only by member or key.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exceeded maximum allowable position at current leverage: {@order}", "ExchangeMaxLeverageRatioNotification", "")]
    ExchangeMaxLeverageRatio,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exceeded maximum allowable position at current leverage: {@order}", "ExchangeMaxLeverageRatioShortNotification", "")]
    ExchangeMaxLeverageRatioShort,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Leverage is smaller than permitted: insufficient margin balance: {@order}", "ExchangeMinLeverageRatioNotification", "")]
    ExchangeMinLeverageRatio,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Leverage is exceed the maximum allowed: {@order}", "ExchangeLeverageRationNotification", "")]
    ExchangeLeverageRatio,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Account has too many open orders on symbol ({symbol}): ({@apiException})", "ExchangeMaxOrderExceededNotification", "")]
    ExchangeMaxOrderExceeded,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Not enough funds to complete the order: {@order}", "ExchangeBalanceNotSufficientNotification", "")]
    ExchangeBalanceNotSufficient,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cross balance insufficient: {@order}")]
    ExchangeCrossBalanceInsufficient,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Not enough margin to complete order: {@order}", "ExchangeMarginNotSufficientNotification", "")]
    ExchangeMarginNotSufficient,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order would immediately trigger: {@order}", "ExchangeStopImmediateTriggerNotification", "")]
    ExchangeStopImmediateTrigger,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Reduce order rejected: {@order}", "ExchangeReduceOrderRejectedNotification", "")]
    ExchangeReduceOrderRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Position is not sufficient: {@order}", "ExchangePositionNotSufficientNotification", "")]
    ExchangePositionNotSufficient,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order creation rejected: ({@apiException}) for order {@order}")]
    ExchangeCreateOrderRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Counterpartys best price does not meet PERCENT_PRICE filter limit for order {@order}", "ExchangeMarketOrderRejectedNotification", "")]
    ExchangeMarketOrderRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cancel order rejected: ({@apiException}) for order {@order}", "ExchangeCancelOrderRejectedNotification", "")]
    ExchangeCancelOrderRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exchange order does not exist: {@order}", "ExchangeNotSuchOrderNotification", "")]
    ExchangeNotSuchOrder,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Too many new orders are created: ({@exception})", "ExchangeTooManyNewOrdersNotification", "")]
    ExchangeTooManyNewOrders,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Precision is over maximum defined for this asset", "ExchangeBadPrecisionNotification", "")]
    ExchangeBadPrecision,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cannot set leverage due to risk limit level", "ExchangeRiskLimitLevelNotification", "")]
    ExchangeRiskLimitLevel,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Order ({@order}) price was corrected due to exchange percent-price filter", "OrderPercentPriceCorrected", "")]
    OrderPercentPriceCorrected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Order ({@order}) quantity corrected due to exchange step-size filter. Old price: {oldPrice}, new price: {newPrice}", "OrderQuantityCorrected", "")]
    OrderQuantityCorrected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Order ({@order}) split due to exchange max-size filter. New orders: {@orders}", "OrderQuantitySplitted", "")]
    OrderQuantitySplitted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Position changed.\r\n" +
                                                                                     "ConnectionID: {@ConnectionID}; Exchange: {@ExchangeType};\r\n" +
                                                                                     "PositionID: {@PositionID}; Symbol: {SymbolTitle}; Is closed: {@IsClosed}; Quantity: {@PositionQuantity} (${@PositionQuantityUSD}); PNL: {@CurrentProfit}; Average price: {@AveragePrice};\r\n" +
                                                                                     "ExchangeOrderID: {@ExchangeOrderID}; ClientOrderID: {@ClientOrderID}.\r\n" +
                                                                                     "Last handled trade.\r\n" +
                                                                                     "Time:{@TradeTime}; Price:{@TradePrice}; Quantity:{@TradeQuantity} (${@TradeQuantityUSD}); Side:{@TradeSide}; Fee:{@TradeFee}.")]
    PositionChanged,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order notional is smaller than expected: {@order}")]
    ExchangeMinNotionalError,

    /// <summary>
    /// Like the next few rejection entries, this one passes a key-like word as its sentence and an
    /// empty second string.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "OrderRejectedNotification", "")]
    OrderRejectedUnknowntReasonNotification,

    /// <summary>
    /// The stop-order rejection entries carry {orderID} and {symbol}, except the
    /// insufficient-balance one below, which uses {symbolName}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop-order {orderID} for {symbol} rejected", "OrderRejectedForStopNotification", "")]
    StopOrderRejectedUnknownReasonNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop-order {orderID} for {symbol} rejected due to exceeded the maximum allowable position at current leverage", "ExtendedOrderRejectedForMaxLeverageRatioNotification", "")]
    ExtendedOrderRejectedForMaxLeverageRatio,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "OrderRejectedInsufficientBalanceNotification", "")]
    OrderRejectedInsufficientBalanceNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "OrderRejectedInsufficientBalanceForStopNotification", "")]
    OrderRejectedInsufficientBalanceForStopNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Insufficient funds to place stop order {orderID} for {symbolName}", "ExtendedOrderRejectedInsufficientBalanceForStopNotification", "")]
    ExtendedOrderRejectedInsufficientBalanceForStopNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Strategic order was rejected: {@order}", "OrderStrategicRejectedNotification", "")]
    OrderStrategicRejectedNotification,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Order {@order} is not valid")]
    OrderValidationError,

    /// <summary>
    /// The request and response entries run in pairs of Sending and Receive, each with the same
    /// holes. {symbolname} is written all in lower case.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Sent request for cancellation orders for {symbolname} on {connection}")]
    SendingOrdersSymbolCancellation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Received response for cancellation orders for {symbolname} on {connection}")]
    ReceiveOrdersSymbolCancellation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Sent request for cancelling all orders across all connections")]
    SendingOrdersAllCancellation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Received response for cancelling all orders across all connections")]
    ReceiveOrdersAllCancellation,

    /// <summary>
    /// Each DOM trade entry takes a single {details} hole. Severity follows the outcome: blocked is
    /// Warning, failed is Error, and the rest are Info.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM trade action requested: {details}")]
    DomTradeActionRequested,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "DOM trade action blocked: {details}")]
    DomTradeActionBlocked,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM order dispatched: {details}")]
    DomOrderDispatched,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Trading, "DOM trade action failed: {details}")]
    DomTradeActionFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM trading indicator changed: {details}")]
    DomTradingIndicatorChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM preview mode changed: {details}")]
    DomPreviewModeChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM connection preview mode changed: {details}")]
    DomConnectionPreviewModeChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "DOM trade action completed: {details}")]
    DomTradeActionCompleted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Sent request for place order {@order}")]
    SendingPlaceOrder,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Received response for place order {@order}. Order added: {isSuccess}")]
    ReceivePlaceOrder,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Sent request for cancel order {@order}")]
    SendingOrderCancellation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Received response for cancel order {@order}")]
    ReceiveOrderCancellation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Sent request for modify order {@order}")]
    SendingModifyOrder,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Received response for modify order {@order}")]
    ReceiveModifyOrder,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exchange too many visits", "ExchangeTooManyVisitsNotification", "")]
    ExchangeTooManyVisits,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Request parameter error: ({@exception})", "ExchangeInvalidRequestNotification", "")]
    ExchangeInvalidRequest,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exchange permission denied", "ExchangeInvalidKeyPermissionNotification", "")]
    ExchangeInvalidAPIKeyPermission,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exchange unmatched IP", "ExchangeUnmatchedIPNotification", "")]
    ExchangeUnmatchedIP,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cant trade USDC on not UTA account", "ExchangeUSDCtoUTANotification", "")]
    ExchangeUSDCtoUTA,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "API key expired: {apiKey}", "ExchangeAPIKeyExpiredNotification", "")]
    ExchangeAPIKeyExpired,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Internal trade created: {@PositionInfo}")]
    WarningInnerTrade,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Position liquidated for {symbolname} on {connection}", "PositionLiquidatedNotification", "")]
    PositionLiquidated,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "No Margin account mode selected", "ExchangeInvalidAccountModeNotification", "")]
    ExchangeInvalidAccountMode,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Operations failed", "ExchangeOperationsFailedNotification", "")]
    ExchangeOperationsFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order cancellation failed", "ExchangeOrderCancellationFailedNotification", "")]
    ExchangeOrderCancellationFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Auto strategic order created: {@order}")]
    AutoStategicOrderCreate,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Symbol {symbolname} is not supported", "ExchangeSymbolIsNotSupportedNotification", "")]
    ExchangeSymbolIsNotSupported,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop order rejected {@order}", "ExchangeStopOrderRejectedNotification", "")]
    ExchangeStopOrderRejected,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Hedging mode enabled", "ExchangeHedgingModeEnabledNotification", "")]
    ExchangeHedgingModeEnabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order quantity is too large {@order}", "ExchangeLargeOrderQuantityNotification", "")]
    ExchangeLargeOrderQuantity,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Restricted account permission: can only place reduceOnly order on symbol", "ExchangeBlockTradingNeedVerification", "")]
    ExchangeBlockTradingNeedVerification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Switch to isolated margin mode to trade pre-market expiry futures", "ExchangePremarketNotSupportedNotification", "")]
    ExchangePremarketNotSupported,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Exchange, "Sent {@counter} queries for {@shortUrl} in one minute on {@date}. Full uri is: {@url}")]
    ExchangeRequestsCounter,

    /// <summary>
    /// The four entries from here pass a key-like word as the sentence and an empty second string,
    /// and none of them has a hole.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "ExchangeMinNotionalErrorNotification", "")]
    ExchangeSmallNotionalError,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "ExchangeHedgeModeEnabledNotification", "")]
    ExchangeHedgeModeEnabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "ExchangeGateIoHedgeModeEnabledNotification", "")]
    ExchangeGateIoHedgeModeEnabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "ExchangeVerificationRequiredNotification", "")]
    ExchangeVerificationRequired,

    /// <summary>
    /// Holes here are {orderID} and {symbol}, plus a numbered one, {2}, after Reason:.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop order {orderID} for {symbol} declined. Reason: {2}.", "ExtendedOrderRejectedForStopNotification", "")]
    ExtendedOrderRejectedForStopNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Position partially liquidated for {symbolname} on {connection}", "PositionPartiallyLiquidatedNotification", "")]
    PositionPartiallyLiquidated,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Position reduced by ADL for {symbolname} on {connection}", "PositionIsADLNotification", "")]
    PositionIsADL,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Position {symbolName} removed from cache")]
    SpotPositionRemoved,

    /// <summary>
    /// Info severity in the Trading group, with a fixed sentence about data that cannot be
    /// decrypted.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Corrupted data: unable to decrypt")]
    CryptoException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Trading, "Error while SOH procces message {messageSender}")]
    SohProcessMessageError,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "TradePermissionSpotDeniedNotification", "")]
    TradePermissionSpotDenied,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "TradePermissionFuturesDeniedNotification", "")]
    TradePermissionFuturesDenied,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "TradePermissionDeniedNotification", "")]
    TradePermissionDenied,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "TradeConnectionInactiveNotification", "")]
    TradeConnectionInactive,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "OKXPositionCloseIssueNotification", "")]
    OKXPositionCloseIssue,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "User need to sing risk disclosure document.", "ExchangeRiskDisclosureSignNotification", "")]
    ExchangeRiskDisclosureSign,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Kllines file cache is corrupted: {symbolPath}")]
    KlinesCacheCorrupted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "{exchange}.{symbolType} {orderType} orders are not supported yet", "OrderTypeNotSupportedNotification", "")]
    ExchangeOrderTypeNotSupported,

    /// <summary>
    /// The holes are numbered, {0} and {1}, where nearly all others are named. Only the words
    /// around them, Not enough permissions and Actual, say what each holds.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Not enough permissions: {0}. Actual: {1}")]
    PermissionsDisabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "DB config is corrupted (err26)")]
    AppConfigDBCorruptedException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "File deletion issue")]
    FileDeletionError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "DB connection open issue")]
    DBConnectionOpenError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "SymbolsManager exception")]
    SymbolsManagerException,

    /// <summary>
    /// The pretrading entries pass their notice-style names as the message template, with no
    /// placeholders.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "SymbolPretradingNotification", "")]
    SymbolPretrading,

    /// <summary>
    /// Like SymbolPretrading above, the timed today and timed not-today entries use their key-like
    /// word as the sentence and have no hole.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "SymbolPretradingTimedTodayNotification", "")]
    SymbolPretradingTimedToday,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "SymbolPretradingTimedNotTodayNotification", "")]
    SymbolPretradingTimedNotToday,

    /// <summary>
    /// The lead times of 5, 15 and 60 minutes are written into each sentence and key rather than
    /// passed as holes, so another lead time would need a member of its own.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Symbol {symbol} listed", "SymbolListingNotification", "")]
    SymbolListing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Symbol {symbol} lists in 5 minutes", "SymbolListing5Notification", "")]
    SymbolListing5,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Symbol {symbol} lists in 15 minutes", "SymbolListing15Notification", "")]
    SymbolListing15,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Symbol {symbol} lists in 60 minutes", "SymbolListing60Notification", "")]
    SymbolListing60,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "SymbolLimitsChangedNotification", "")]
    SymbolLimitsChanged,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Tick size of symbol {@symbol} was changed. New value {@value}", "SymbolTickSizeChangedNotification", "")]
    SymbolTickSizeChanged,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Step size of symbol {@symbol} was changed. New value {@value}", "SymbolStepSizeChangedNotification", "")]
    SymbolStepSizeChanged,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "SymbolsManager connection exception")]
    SymbolsManagerConnectionException,

    /// <summary>
    /// The SymbolsManager connection entries run start, authorized, delay, restart and ended. Only
    /// start, with {server}, and authorized, with {uid}, have holes.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "SymbolsManager connection to {server} started")]
    SymbolsManagerConnectionStart,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "SymbolsManager connection autorized {uid}")]
    SymbolsManagerConnectionAutorize,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "SymbolsManager connection wait delay for restart")]
    SymbolsManagerConnectionDelay,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "SymbolsManager connection go to restart")]
    SymbolsManagerConnectionRestart,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "SymbolsManager connection ended")]
    SymbolsManagerConnectionEnd,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Dispose timeout exception")]
    DisposeTimeoutException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Dispose exception")]
    DisposeException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Deals table exported", "DealsTableExportedNotification", "")]
    DealsTableExported,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Export deals table exception")]
    ExportDealsTableException,

    /// <summary>
    /// These two have identical log text. Only the member name and the notice key say whether the
    /// connection type is a Braroro or an exchange one.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Invalid connection type", "ExchangeInvalidConnectionBraroroTypeNotification", "")]
    ExchangeInvalidBraroroConnectionType,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Invalid connection type", "ExchangeInvalidConnectionExchangeTypeNotification", "")]
    ExchangeInvalidExchangeConnectionType,

    /// <summary>
    /// The hole is spelled {socketID} with a capital D, unlike the {socketId} of the other socket
    /// entries. Renaming either changes its template text.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Socket {socketID} connection timeout after {elapsed:F1} sec")]
    SocketConnectionTimeout,

    /// <summary>
    /// This entry and the next have the same sentence, and only their keys, ending in Spot and
    /// Futures, set them apart.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Trading is disabled for {Exchange}.{SymbolType}.{connectionName} due to zero balance.", "UserConnectionByTypeAccountDisabledByBalanceSpotNotification", "")]
    UserConnectionByTypeAccountDisabledByBalanceSpot,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Trading is disabled for {Exchange}.{SymbolType}.{connectionName} due to zero balance.", "UserConnectionByTypeAccountDisabledByBalanceFuturesNotification", "")]
    UserConnectionByTypeAccountDisabledByBalanceFutures,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Global hook exception")]
    GlobalHookException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Mutex release")]
    ReleaseMutex,

    /// <summary>
    /// The start entry is followed by two end entries, one plain and one marked by timeout. All
    /// three are Info.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Start cef shutdown")]
    CefBeginShutdown,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "End cef shutdown")]
    CefEndShutdown,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "End cef shutdown by timeout")]
    CefEndTimeout,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Cef bus stopping")]
    CefBusStopping,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Cef bus stopped")]
    CefBusStopped,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Equity exception")]
    EquityException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Account locked: {apiKey}", "ExchangeGateAccountLockedNotification", "")]
    ExchangeGateAccountLocked,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Can't set SL to breakeven due to negative PnL: {symbol}", "CantSetSLToBreakevenNotification", "")]
    CantSetSLToBreakeven,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cannot show volume density lifetime: server address is not configured", "DensityLifetimeUnavailableNotification", "")]
    DensityLifetimeUnavailable,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "API-server started")]
    ExternalAPIServerStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "API-server stopped")]
    ExternalAPIServerStopped,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "API-server processing exception")]
    ExternalAPIServerRequestHandlingException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "API-server wrong request {request}")]
    ExternalAPIServerWrongRequestParams,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Invalid exchange account status for {Exchange}.{SymbolType}.{connectionName}.", "InvalidAccountStatusNotification", "")]
    InvalidAccountStatus,

    /// <summary>
    /// The three leverage-set entries differ in the words after for {symbol}: only the first has a
    /// {leverage} value, while the other two name how it was set.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Exchange, "Leverage for {symbol} has been set to {leverage}", "ExchangeLeverageChangedNotification", "")]
    LeverageChanged,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Exchange, "Leverage for {symbol} has been set by max PS", "ExchangeLeverageChangedByMaxPSNotification", "")]
    LeverageChangedByMaxPS,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Exchange, "Leverage for {symbol} has been set by optimum", "ExchangeLeverageChangedByOptimumNotification", "")]
    LeverageChangedByOptimum,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Failed to set leverage {leverage} for {symbol}", "ExchangeLeverageChangingFailedNotification", "")]
    LeverageChangingFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Leverage processing exception")]
    ExchangeLeverageException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "RMS processing exception")]
    ExchangeRMSException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Not enough margin to update leverage", "ExchangeMinLeverageFilterNotification", "")]
    ExchangeMinLeverageFilter,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Messages processing exception")]
    BraroroMessagesException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Premarket trading disabled for {symbol}")]
    ExchangePremarketTrardingDisabled,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Not enough permissions for leverages maxPS")]
    LeveragesPermissionDisabledNotification,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Leverage management temporarily unavailable", "LeverageUnavailableNotification", "")]
    LeverageUnavailableNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "API key {apiKey} not belongs to auth user", "ApiKeyNotBelongsToAuthUserNotification", "")]
    ApiKeyNotBelongsToAuthUser,

    /// <summary>
    /// Five holes carry the status code, reason, method, URI and body of a response, and the Body
    /// value goes at the end of the text.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "StatusCode: {StatusCode}, Reason: {Reason}, Method: {Method}, Uri: {Uri}, Body: {Body}")]
    Response400Exception,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Empty response")]
    EmptyResponse,

    /// <summary>
    /// The chart-theme entries mirror the DOM theme ones above: a failure with {theme} and no key,
    /// a plural failure with a key, and exported entries with an empty sentence.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "VChart theme import failed: {theme}")]
    VChartThemeImportException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "VChart themes failed to import", "VChartThemesImportExceptionNotification", "")]
    VChartThemesImportException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "VChartThemeExportedNotification", "")]
    VChartThemeExported,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "VChart themes imported", "VChartThemesImportedNotification", "")]
    VChartThemesImported,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "VChart theme imported", "VChartThemeImportedNotification", "")]
    VChartThemeImported,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "", "VChartThemeExportExceptionNotification", "")]
    VChartThemeExportException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "OrderRejectedExchangeReasonNotification", "")]
    OrderRejectedExchangeReasonNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop-order {orderID} for {symbol} rejected due {reason}", "StopOrderRejectedExchangeReasonNotification", "")]
    StopOrderRejectedExchangeReasonNotification,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "u_id is invalid", "ExchangeBrowserTokenInvalidNotification", "")]
    ExchangeBrowserTokenInvalid,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Trading is disabled (delisting): {@symbol}", "ExchangeSymbolDelistedNotification", "")]
    ExchangeSymbolDelisted,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Trading disabled due premarket ({@symbol})", "ExchangeTradingDisabledByPremarketNotification", "")]
    ExchangeTradingDisabledByPremarket,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "No trading permissions", "ExchangeNoTradingPermissionsNotification", "")]
    ExchangeNoTradingPermissions,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "User can place only reduce only order: {@order}", "ExchangeReducyOnlyOrderNotification", "")]
    ExchangeReducyOnlyOrder,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Market order cancelled: no orders available for execution at current market conditions {@order}", "ExchangeMarketOrderRejectedDueEmptyMarketNotification", "")]
    ExchangeMarketOrderRejectedDueEmptyMarket,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Bus processing exception.")]
    BusException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Wrong margin mode for order", "ExchangeWrongMarginModeNotification", "")]
    ExchangeWrongMarginMode,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exceed leverage for order size", "ExcangeExceedLeverageNotification", "")]
    ExcangeExceedLeverage,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Exchange, "{exchange} delisted symbols {count}.")]
    ExchangeSymbolsDelisted,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Trading, "Public wallet auth exception")]
    PublicWalletAuthException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "{wallet} is not referal", "APIForRefferalOnlyHint", "")]
    APIForRefferalOnlyHint,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Teams processing exception")]
    BraroroTeamsException,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "LK connection exception", "BraroroTeamsConnectionException", "")]
    BraroroLKConnectionException,

    /// <summary>
    /// The key string here is itself a hole, {0}, unlike the other key strings in the enum, which
    /// hold fixed words.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Braroro socket processing exception: {@exceptionMessage}", "{0}", "")]
    BraroroSocketException,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Braroro socket alert message sended: {@exceptionMessage}")]
    BraroroSocketAlertSended,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Connecting to BraroroTeam")]
    BraroroTeamConnecting,

    /// <summary>
    /// {retryDelay} is followed by sec..., so the value reads as seconds.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Reconnecting to BraroroTeam. Reconnecting in {retryDelay} sec...")]
    BraroroTeamReConnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Connected to BraroroTeam")]
    BraroroTeamConnected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "BraroroTeam available teams count: {availableTeamsCount}")]
    BraroroTeamAvailableTeamsCount,

    /// <summary>
    /// The two voices entries pass a sentence and an empty second string, with no key.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Voices initialization failed", "")]
    VoicesInitializationFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Voices loading failed", "")]
    VoicesLoadingFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to generate QR code")]
    QRGeneratorException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Permission to trade TradeFi instruments is not enabled", "ExchangeTradeFiDisabledNotification", "")]
    ExchangeTradeFiDisabled,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "No liquidity for {@order}", "ExchangeNoLiquidityNotification", "")]
    ExchangeNoLiquidity,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "No matching orders for {@order}", "ExchangeNoMatchingOrdersNotification", "")]
    ExchangeNoMatchingOrders,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Cross position does not have sufficient margin available to decrease leverage", "ExchangeLeverageBelowAllowanceNotification", "")]
    ExchangeLeverageBelowAllowance,

    /// <summary>
    /// The hole here has nothing between its braces. The AccountRMSBlocked alias in the closing
    /// block shares this value.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "RMS block until {}", "RMSBlockedUntil", "")]
    RMSBlockedUntil,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "RMS block", "RMSBlocked", "")]
    RMSBlocked,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "RMS unblocked", "RMSBlockRemoved", "")]
    RMSBlockRemoved,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Must deposit before performing actions", "HyperliquidAgentBalanceError", "")]
    HyperliquidAgentBalanceError,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "User or API Wallet does not exist", "HyperliquidAgentMissingError", "")]
    HyperliquidAgentMissingError,

    /// <summary>
    /// Error severity in the Exchange group, with an empty key string. The (!) is literal text.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Exchange, "Method should be called from UI thread (!)", "", "")]
    WrongUIThread,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Trading is disabled by symbol", "TradingDisabledBySymbolNotification", "")]
    ExchangeTradingDisabledBySymbol,

    /// <summary>
    /// {attemptNumber} and {totalSeconds} report the retry count and elapsed time of the history
    /// service.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "History service exception. Attempt {attemptNumber} in {totalSeconds} sec.")]
    HistoryServiceError,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Get clusters for {exchange} {market} {symbol} {interval}")]
    BraroroHistoryServerGetClusters,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Get klines for {exchange} {market} {symbol} {interval}")]
    BraroroHistoryServerGetKlines,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Cloud config settings update timeout", "CloudConfigUpdateSettingsFailed", "")]
    CloudConfigUpdateSettingsFailed,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "CloudConfig processing exception")]
    CloudConfigException,

    /// <summary>
    /// The cloud diagnostics from here are Info in the Network group. {requestId}, {section} and
    /// the version holes recur across them, so values from one request can be matched in the logs.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud level queue: level {levelId}, type {levelType}, deleted {deleted}, local version {localVersion}")]
    CloudLevelQueueDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud update {requestId}: {section} {action}, version {version}, level {levelId}, socket {socketStatus}")]
    CloudUpdateRequestDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud update {requestId}: socket result {outcome}, previous version {previousVersion}, new version {newVersion}")]
    CloudUpdateSocketDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud HTTP {requestId}: {method} {section}, page {page}, attempt {attempt}, status {statusCode}, detail {detail}")]
    CloudHttpDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud snapshot {section}: page {page}/{pagesTotal}, server version {serverVersion}, local version {localVersion}, records {recordCount}, result {result}")]
    CloudSnapshotDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud levels version: local {localVersion}, server {serverVersion}, result {result}")]
    CloudVersionDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud clock: difference {differenceSeconds} seconds, result {result}")]
    CloudClockDiagnostic,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Braroro socket server error {eventType}: {detail}, pending cloud sections {pendingSections}")]
    BraroroSocketServerErrorDiagnostic,

    /// <summary>
    /// This entry and the next share the key string PublicWalletConnectionFailed. Anything keyed
    /// only on that string cannot tell them apart.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Server signal creation requires cloud synchronization", "PublicWalletConnectionFailed", "")]
    ServerAlertUnavailable,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Signal level save failed: {reason}", "PublicWalletConnectionFailed", "")]
    SignalLevelSaveFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Braroro LK service {service} initialization failed. Retrying in {retryDelay} sec...")]
    BraroroLKServiceReConnecting,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud trace {operationId}: {phase}, {@detail}")]
    CloudTraceDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "History stream to {address} opened, server protocol {version}")]
    BraroroHistoryStreamOpened,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "History stream to {address} is not available, the old protocol is used: {reason}")]
    BraroroHistoryStreamUnavailable,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Socket loop exc")]
    SocketProcessingLoopException,

    /// <summary>
    /// The % after {busy} and the | before {timings} are literal characters, and the rates are
    /// written as /s.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Render thread {threadId}: busy {busy}%, iterations {iterations}/s, builds {builds}/s, skipped {skipped}/s, allocated {allocatedKb} KB/s | {timings}")]
    RenderThreadStatistics,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Render thread {threadId} graphics: {graphics}")]
    RenderThreadGraphics,

    /// <summary>
    /// {width}x{height} puts a literal x between two holes, so 2048 and 1024 read as 2048x1024.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Render atlas of thread {threadId}: {width}x{height}, {regions} regions, {filled}% filled")]
    RenderAtlasRepacked,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Render recording started: {name}", "RecordingStartedNotification", "")]
    RenderRecordingStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Render recording saved: {files}, captured {captured}, dropped {dropped}, repeated {repeated}, capture {captureMs} ms", "RecordingSavedNotification", "")]
    RenderRecordingSaved,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Window compositor: {state}", "WindowCompositorChangedNotification", "")]
    RenderWindowCompositorChanged,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Compositor balancer: {action}, loads {loads}")]
    RenderCompositorBalanced,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Compositor loads: {loads}, windows: {windows}, video memory: {videoMemory}, adapters: {adapters}")]
    RenderCompositorLoads,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Render GPU cache of {owner} {threadId}: {usedMb} MB in {resources} resources, limit {limitMb} MB")]
    RenderGpuCache,

    /// <summary>
    /// Seven holes give the stall count, window length, longest stall, GC pause, and gen0 to gen2
    /// collection counts.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "UI thread stalled {count} times in {seconds} s, longest {maxMs} ms with GC pause {gcPauseMs} ms, collections gen0 {gen0}, gen1 {gen1}, gen2 {gen2}")]
    UiThreadStall,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Render frame period {periodMs} ms for compositor frame {compositorMs} ms")]
    RenderFramePeriod,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Video mode: {mode}, graphics: {graphics}")]
    RenderVideoMode,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Exchange require deposit", "ExchangeAvailableOnlyAfterDepositNotification", "")]
    ExchangeAvailableOnlyAfterDeposit,

    /// <summary>
    /// Each joined piece ends with a semicolon and a space before the +, so the fields stay
    /// separated. Dropping it would glue two fields together.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Prop DOM L/S source resolved. Symbol: {symbol}; symbol ID: {symbolId}; " +
                                                                                     "board: {board}; board ID: {boardId}; connection type: {connectionType}; " +
                                                                                     "account type: {accountType}; available account IDs: {availableAccountIds}; " +
                                                                                     "selected account ID: {selectedAccountId}; available portfolio keys: {availablePortfolioKeys}; " +
                                                                                     "matched portfolio: {portfolioFound}; free buying power: {freeBuyingPower}")]
    PropBuyingPowerSourceResolution,

    /// <summary>
    /// This template has 21 holes, from {side} to {shortAllowed}. Their order matches the order of
    /// the joined pieces.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Prop DOM L/S calculation. Side: {side}; status: {status}; symbol: {symbol}; code: {code}; " +
                                                                                     "symbol ID: {symbolId}; board: {board}; board ID: {boardId}; class: {classCode}; " +
                                                                                     "account ID: {accountId}; free buying power: {freeBuyingPower}; price source: {priceSource}; " +
                                                                                     "source price: {sourcePrice}; instrument price: {instrumentPrice}; raw quantity: {rawQuantity}; " +
                                                                                     "floored quantity: {flooredQuantity}; result lots: {resultLots}; tick size: {tickSize}; " +
                                                                                     "point value: {pointValue}; face value: {faceValue}; lot size: {lotSize}; short allowed: {shortAllowed}")]
    PropBuyingPowerCalculation,

    /// <summary>
    /// The recording and playback entries take {symbol}, and the saved and started-playback entries
    /// add {path}. Each has its own key.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Order book recording started: {symbol}", "OrderBookRecordingStartedNotification", "")]
    OrderBookRecordingStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Order book recording saved: {symbol} {path}", "OrderBookRecordingSavedNotification", "")]
    OrderBookRecordingSaved,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Order book recording or playback is already active: {symbol}", "OrderBookRecordingBusyNotification", "")]
    OrderBookRecordingBusy,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Order book recording failed: {symbol}", "OrderBookRecordingFailedNotification", "")]
    OrderBookRecordingFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Order book playback started: {symbol} {path}", "OrderBookPlaybackStartedNotification", "")]
    OrderBookPlaybackStarted,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Order book playback finished: {symbol}", "OrderBookPlaybackFinishedNotification", "")]
    OrderBookPlaybackFinished,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Order book record not found: {symbol}", "OrderBookPlaybackNotFoundNotification", "")]
    OrderBookPlaybackNotFound,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Order book playback failed: {symbol}", "OrderBookPlaybackFailedNotification", "")]
    OrderBookPlaybackFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Trading is blocked during order book playback: {symbol}", "OrderBookPlaybackTradingBlockedNotification", "")]
    OrderBookPlaybackTradingBlocked,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Auction simulation is not supported: {symbol}", "AuctionSimulationNotSupportedNotification", "")]
    AuctionSimulationNotSupported,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order placement by hotkeys is blocked during auction: {symbol}", "AuctionHotkeyTradingBlockedNotification", "")]
    AuctionHotkeyTradingBlocked,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order placement in trading mode is blocked during auction: {symbol}", "AuctionTradingModeBlockedNotification", "")]
    AuctionTradingModeBlocked,

    /// <summary>
    /// The crypto timing entries are Info, with {elapsedMs} in milliseconds. The startup entry
    /// separates its fields with semicolons and =.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Crypto save {operation}: {elapsedMs} ms")]
    CryptoSaveTiming,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Crypto settings file operation: {state}")]
    CryptoSettingsFileOperation,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Crypto startup {stage}; thread={threadId}; timestamp={timestamp}; elapsedMs={elapsedMs}; {detail}")]
    CryptoStartupStage,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "Price levels editor: stage={stage}; elapsedMs={elapsedMs}; levels={levels}; rows={rows}")]
    PriceLevelsEditorTiming,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Failed to connect {Exchange} market data; FailedMarkets={FailedMarkets}; ProxyMode={ProxyMode}")]
    MarketDataConnectionFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "{Exchange}.{SymbolType} connection failed at RegionProbe; ProxyMode={ProxyMode}; Route={Route}; " +
                                                                                       "FailedAttempts={FailedAttempts}; OutageMs={OutageMs}; probes={@Probes}")]
    OKXRegionProbeFailed,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "{Exchange}.{SymbolType} region selected: {Region}; ProxyMode={ProxyMode}; Route={Route}; failed probes={@Probes}")]
    OKXRegionProbeSelected,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "{Exchange}.{SymbolType} region availability recovered: {Region}; ProxyMode={ProxyMode}; Route={Route}; " +
                                                                                    "FailedAttempts={FailedAttempts}; OutageMs={OutageMs}")]
    OKXRegionProbeRecovered,

    /// <summary>
    /// The BraroroApplyDebug alias in the closing block shares this value.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud REST {requestId}: {caller}, {method} {endpoint}, attempt {attempt}, status {statusCode}, elapsed {elapsedMs} ms, detail {detail}")]
    CloudRestOutcomeDiagnostic,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud sync: generation {generation}, stage {stage}, detail {detail}")]
    CloudSyncStageDiagnostic,

    /// <summary>
    /// {callerCancelled} and {domainCancelled} separate a cancellation by the caller from one
    /// raised elsewhere.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Cloud transport: {method} {endpoint}, host {host}, status {statusCode}, elapsed {elapsedMs} ms, callerCancelled {callerCancelled}, domainCancelled {domainCancelled}, detail {detail}")]
    CloudTransportFailureDiagnostic,

    /// <summary>
    /// Toasts of an order the exchange rejected (ExchangeAccount): the stop-order forms are also
    /// logged with {orderID} and {symbol}; the toast itself shows only the notice, and the reason
    /// where the exchange gave one.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order rejected: insufficient balance", "OrderRejectedInsufficientBalanceNotification", "")]
    OrderRejectedInsufficientBalanceToast,

    /// <summary>
    /// Its key string is the same word the OrderRejectedInsufficientBalanceForStopNotification
    /// member uses as its sentence. Here it is the key, and the sentence carries {orderID} and
    /// {symbolName}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Insufficient funds to place stop order {orderID} for {symbolName}", "OrderRejectedInsufficientBalanceForStopNotification", "")]
    ExtendedOrderRejectedInsufficientBalanceForStopToast,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order rejected", "OrderRejectedNotification", "")]
    OrderRejectedToast,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop-order {orderID} for {symbol} rejected", "OrderRejectedForStopNotification", "")]
    ExtendedOrderRejectedToast,

    /// <summary>
    /// The with-reason toasts add {reason} after a colon. Their keys add WithReason to those of the
    /// plain toasts above.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Order rejected: {reason}", "OrderRejectedWithReasonNotification", "")]
    OrderRejectedWithReasonToast,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Trading, "Stop-order {orderID} for {symbol} rejected: {reason}", "OrderRejectedForStopWithReasonNotification", "")]
    ExtendedOrderRejectedWithReasonToast,

    /// <summary>
    /// A theme import where some file failed: the toast says the themes may be imported only in
    /// part.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "DOM theme may not be imported", "DOMThemeMaybeImportedNotification", "")]
    DOMThemeMaybeImported,

    /// <summary>
    /// The plural maybe-imported entries say Some, and the singular ones don't. The chart-theme
    /// pair below repeats this.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Some DOM themes may not be imported", "DOMThemeListMaybeImportedNotification", "")]
    DOMThemeListMaybeImported,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "VChart theme may not be imported", "VChartThemeMaybeImportedNotification", "")]
    VChartThemeMaybeImported,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Some VChart themes may not be imported", "VChartThemeListMaybeImportedNotification", "")]
    VChartThemeListMaybeImported,

    /// <summary>
    /// Like the start entries at the top, this one and the next carry {version} and {os}, but in
    /// the order version then os inside the sentence.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App {version} initializing on {os}")]
    AppInitializing,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.System, "App {version} initializing after a restart on {os}")]
    AppInitializationRestarting,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Sound upload rejected: {reason}")]
    SoundUploadValidationFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.System, "Sound file cannot be played: {reason}")]
    SoundProviderFileNotFound,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Auth, "App auth through proxy ({proxy}) failed")]
    AppAuthProxyException,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Team alert was not sent: {reason}", "BraroroTeamSendAlertNotification", "")]
    BraroroTeamSendAlert,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Cloud config error {type}: {body}; waiting for {requests}")]
    BraroroCloudConfigError,

    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.Network, "Account socket message {type}")]
    BraroroSocketMessageLog,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Connection exception")]
    ConnectionException,

    /// <summary>
    /// Its name differs from SendingOrdersSymbolCancellation above by one letter. The two are
    /// separate values with different holes, {symbol} here and {symbolname} there.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Trading, "Cancelling the orders of {symbol} on {connection}")]
    SendingOrderSymbolCancellation,

    /// <summary>
    /// A second price-levels editor timing entry, Debug with {phase}, {elapsedMs}, {levels} and
    /// {shown}. The Info one above uses {stage} and {rows}.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Debug, AppNotificationGroupType.System, "Price levels editor {phase}: {elapsedMs} ms, {levels} levels, {shown} shown")]
    PriceLevelsShowTiming,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "Market data {provider}: {message}")]
    MarketDataReconnecting,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Network, "{providerName} market data provider not connected: {message}")]
    MarketDataNotConnected,

    /// <summary>
    /// {Exchange}{separator} has no text between the holes, so any space or dot has to come from
    /// the values.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.Network, "Failed to load the start data of {Exchange}{separator}")]
    ExchangeLoadStartFailed,

    [AppNotificationInfo(AppNotificationType.Info, AppNotificationGroupType.Network, "Binance websocket message: {message}")]
    BinanceWebsocketMessage,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Connection to the exchange failed")]
    ExchangeConnectionFailed,

    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "Connection to the exchange forbidden")]
    ExchangeConnectionForbidden,

    /// <summary>
    /// This is the last member with a value of its own, so an entry appended after it needs a
    /// comma here; the names below are other names of members above.
    /// </summary>
    [AppNotificationInfo(AppNotificationType.Warning, AppNotificationGroupType.Exchange, "The exchange did not accept the API key: {message}")]
    ExchangeUnattendedConnectionATemtApiNotValid,

    [AppNotificationInfo(AppNotificationType.Error, AppNotificationGroupType.System, "Failed to open link {url}")]
    OpenUrlError,

    /// <summary>
    /// Each name from here on takes the number of the member it names and carries no attribute,
    /// since an attribute belongs to the field it is written on. A member placed after the last
    /// alias without an = would take DeserializationIssue plus one, which is 318, the value of
    /// RestorePositionTradeFailed.
    /// </summary>
    DOMThemeListImported = DOMThemesImported,
    VChartThemeListImported = VChartThemesImported,
    /// <summary>
    /// Parsing this name yields the IncorrectCredentialCharsWithPassphrase value. ToString on that
    /// value may print either name, since .NET does not promise which of two names with one value
    /// it returns.
    /// </summary>
    PassphraseCyrillic = IncorrectCredentialCharsWithPassphrase,
    CredentialRequestForbidden = IncorrectCredentialChars,
    /// <summary>
    /// Shares RMSBlockedUntil's number. Comparing the two with == is true, and a switch cannot list
    /// both as cases.
    /// </summary>
    AccountRMSBlocked = RMSBlockedUntil,
    /// <summary>
    /// Both cloud aliases point at diagnostic entries, so raising either uses that entry's Info
    /// severity and template.
    /// </summary>
    BraroroApplyDebug = CloudRestOutcomeDiagnostic,
    BraroroCloudConfigApiFailure = CloudTransportFailureDiagnostic,
    // A socket message that could not be read, as the market data providers log it (its type and text).
    CannotDeserializeIncomingPacket = DeserializationIssue,
    /// <summary>
    /// With these lines, five names share 317. Any two of them compare equal, and Enum.GetNames
    /// still lists every name separately.
    /// </summary>
    EmptyVariable = DeserializationIssue,
    MarketDataProviderMessageError = DeserializationIssue,
    UnknownSocketMessage = DeserializationIssue
}
