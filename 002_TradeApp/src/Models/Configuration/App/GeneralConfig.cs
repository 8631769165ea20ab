/*
 * Holds the app's general settings as a bindable view model: themes, font, time display, window,
 * login data, exchange filters and cloud level-sync state. SaveToDB writes each value as a string
 * row keyed "GeneralConfig.<name>" into an EF Core context, along with user DOM and VChart themes.
 * LoadFromDB reads those rows back with a default for each key, in silent mode, and resolves
 * custom themes only after the user themes are loaded. Many setters push changes straight into
 * shared ProgramCore services such as the themes manager, docking manager and localizer. The
 * level-sync properties are computed from TradingCore.BraroroLK.CloudConfig and are refreshed only
 * when UpdateLevelSyncState or UpdateSilentCloudSync raises their notifications.
 */
using Avalonia.Collections;
using EnumsNET;
using ReactiveUI;
using SpanJson;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.DOM;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Enums;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;
using static TradeApp.TradingSystem.TradingCore;
using TradingCore = TradeApp.TradingSystem.TradingCore;
using TradeApp.Windows.ChartNew.Settings;
using TradeApp.ViewModels;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Localization;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Braroro;
using Braroro.Utils;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration.App;

internal sealed class GeneralConfig : ViewModelBase, IDBSettings, IDBData, IApplicationCredentials
{
    /// <summary>
    /// Guards _deviceLevelSyncPreferences. Every read, write, replace and serialize of that
    /// dictionary enters this lock.
    /// </summary>
    private readonly Lock _deviceLevelSyncPreferenceLock = new();

    /// <summary>
    /// Per-account level-sync choice with three states: true, false, or no entry. Keys compare
    /// ordinally. The whole dictionary is stored as one JSON row and is replaced wholesale on load.
    /// </summary>
    private Dictionary<string, bool> _deviceLevelSyncPreferences = new(StringComparer.Ordinal);

    private ThemeType? _theme;
    private DOMThemeType? _domTheme;
    private ChartThemeType? _chartTheme;
    private VChartThemeType? _vChartTheme;
    private string _font = string.Empty;
    private int? _appFontSize;
    private bool _displayTime;
    private bool _displayFinResults;
    private TimeZoneType _timeZone;
    private bool _displayOnTop;
    private bool _useCloudSyncFlag;
    private bool _allowExternalLinking;
    private bool _tabClosingConfirmation;
    private bool _autoLogin;
    private string _login = string.Empty;
    /// <summary>
    /// Holds ciphertext produced by ProgramCore.CryptoProvider, never plain text. Password decrypts
    /// it on read and encrypts into it on write.
    /// </summary>
    private string? _passwordEncrypted = string.Empty;
    private bool _settingsEnabled = true;
    private bool _isDomThemesOpened;
    private bool _isVChartThemesOpened;
    /// <summary>
    /// Static, so the version read by LoadFromDB is shared by all instances.
    /// </summary>
    private static string _lastVersion = string.Empty;
    /// <summary>
    /// True only for the duration of LoadFromDB. The Theme setter passes it to UpdateTheme so that
    /// applying the theme during load can be told apart from a user change.
    /// </summary>
    private bool sillentMode = false;

    #region Exchange Filters
    private string? _skippedUpdateVersion;

    /// <summary>
    /// Set by the quotes-filter and height setters and cleared after SaveToDB and LoadFromDB.
    /// Callers can use it to tell whether the selector layout changed since the last save or load.
    /// </summary>
    [IgnoreDataMember]
    public bool SymbolsSelectorWasChanged { get; set; }

    [IgnoreDataMember]
    public bool GroupSymbolsSelectorWasChanged { get; set; }


    public HashSet<string> SymbolsSelectorQuotesFilter
    {
        get;
        set
        {
            // Compares references only. Adding to or removing from the existing set in place does
            // not set SymbolsSelectorWasChanged; only assigning a different set instance does.
            if (ReferenceEquals(field, value))
            {
                return;
            }

            field = value;

            SymbolsSelectorWasChanged = true;
        }
    } = new(StringComparer.Ordinal);

    public List<ExchangeType> SymbolsSelectorExchangesFilter { get; set; } = [];

    /// <summary>
    /// The Is*Init flags mark that an exchange has already been added to
    /// SymbolsSelectorExchangesFilter once. LoadFromDB adds the exchange and sets the flag when the
    /// flag is missing or false, and SaveToDB then stores it as True.
    /// </summary>
    public bool IsMexcInit { get; set; }

    public bool IsKucoinInit { get; set; }

    public bool IsHyperliquidInit { get; set; }

    public bool IsAsterInit { get; set; }

    public bool IsUpBitInit { get; set; }

    public bool IsBingXInit { get; set; }

    public bool IsBinanceAlphaInit { get; set; }
    public bool IsKrakenInit { get; set; }

    public bool IsCoinbaseInit { get; set; }

    public double SymbolsSelectorHeight
    {
        get;
        set
        {
            // Exact double comparison. Any different value, even a tiny one, counts as a change
            // and sets the flag.
            if (field == value)
            {
                return;
            }

            field = value;

            SymbolsSelectorWasChanged = true;
        }
    }

    public double GroupSymbolsSelectorHeight
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;

            GroupSymbolsSelectorWasChanged = true;
        }
    }

    public HashSet<ExchangeType> ListingsExchangesFilter { get; set; } = [];
    #endregion

    #region Docking
    /// <summary>
    /// Read live from the product context on each access and not stored. Several branches in this
    /// class change behaviour for the crypto product.
    /// </summary>
    public static bool IsCryptoMode => ProductContext.Current.IsCrypto;
    #endregion Docking

    #region Themes
    /// <summary>
    /// Fallback used when no Font row exists, and also by InitializeDefault.
    /// </summary>
    internal const string DefaultFont = "Verdana";
    internal const double DefaultSymbolsSelectorHeight = 250;
    internal const double DefaultGroupSymbolsSelectorHeight = 260;
    internal const string EmptyQquotesFilter = "-1";
    internal const VChartThemeType DefaultVChartTheme = VChartThemeType.Asphalt;

    [IgnoreDataMember]
    public static string DOMThemeTitle => DomViewModel.DefaultSettings?.Title ?? string.Empty;

    [IgnoreDataMember]
    public static string VChartThemeTitle => ThemeSettings.Instance.Title ?? string.Empty;
    #endregion Themes

    #region Localization

    [SuppressMessage("ReSharper", "ConvertIfStatementToConditionalTernaryExpression")]
    public static string Language
    {
        get => ProgramCore.Localizer.Language;
        set
        {
            // Skips SwitchLanguage when the value is unchanged, compared ordinally, so repeat
            // assignments during load do not reload the language.
            if (string.Equals(value, ProgramCore.Localizer.Language, StringComparison.Ordinal))
            {
                return;
            }

            ProgramCore.Localizer.SwitchLanguage(value);
        }
    }
    #endregion Localization

    #region Cloud 
    private string _lastUsedOrganization = string.Empty;
    private string? _proxyLKId;
    private string? _lastWorkingBraroroApiDomain;

    /// <summary>
    /// Not null-checked. SaveToDB substitutes BraroroTeams.DefaultTeamUid when it is null, and
    /// LoadFromDB does the same for a missing or empty row.
    /// </summary>
    public string LastUsedBraroroTeam
    {
        get => _lastUsedOrganization;
        set
        {
            _lastUsedOrganization = value;
        }
    }
    #endregion Cloud
    /// <summary>
    /// Last app version
    /// </summary>
    public static string LastVersion
    {
        get => _lastVersion;
        private set => _lastVersion = value;
    }
    public string? LevelSyncError
    {
        // Returns a localized message, not the raw error, whenever CloudConfig reports any
        // synchronization error. The error text itself is not exposed.
        get => !string.IsNullOrEmpty(TradingCore.BraroroLK.CloudConfig.SynchronizationError) ? ProgramCore.Localizer["PublicWalletConnectionFailed"] : null;
    }

    /// <summary>
    /// A limit warning takes priority. When one is present, the generic sync error is hidden even
    /// if it exists.
    /// </summary>
    public bool HasLevelSyncError => !HasLevelSyncLimitWarning && !string.IsNullOrEmpty(LevelSyncError);

    public string? LevelSyncLimitWarning => TradingCore.BraroroLK.CloudConfig.LevelLimitError;

    public bool HasLevelSyncLimitWarning => !string.IsNullOrEmpty(LevelSyncLimitWarning);

    public bool AutoLogin
    {
        get => _autoLogin;
        set => this.RaiseAndSetIfChanged(ref _autoLogin, value);
    }

    public string Login
    {
        get => _login;
        set
        {
            // The equality check uses the raw incoming value before trimming. A value that differs
            // only by invisible characters therefore passes this check and is trimmed below.
            if (string.Equals(_login, value, StringComparison.Ordinal))
            {
                return;
            }

            _login = StringUtility.TrimInvisible(value ?? string.Empty);

            // While the app is initializing, or in the crypto product before user data has loaded,
            // changing the login does not reset key ownership. Afterward, every Braroro
            // connection's key must be checked again against the new user.
            if (!ProgramCore.IsInitiallizing && (!ProductContext.Current.IsCrypto || ProgramCore.IsUserDataLoaded))
            {
                foreach (var userConnection in ExchangeUserConnectionStorage)
                {
                    if (userConnection.IsBraroro)
                    {
                        userConnection.Settings.IsKeyBelongsToAuthUser = KeyBelongsToAuthUserEnum.Unknown;
                    }
                }
            }

            RaisePropertyChanged();
        }
    }

    public string? PasswordEncrypted
    {
        get => _passwordEncrypted;
        set => _passwordEncrypted = value;
    }

    [IgnoreDataMember]
    public string Password
    {
        // No password is stored as empty (the field's default and what the credentials loader
        // writes) or null; neither is decrypted.
        get => !string.IsNullOrEmpty(PasswordEncrypted) ? ProgramCore.CryptoProvider.Decrypt(PasswordEncrypted, CryptoDataType.Pass) : string.Empty;
        set
        {
            // Compares the incoming plain text with the stored ciphertext, so this early return
            // only hits when the two strings happen to match, for example both empty.
            if (string.Equals(value, PasswordEncrypted, StringComparison.Ordinal))
            {
                return;
            }

            // Null becomes empty and invisible characters are trimmed before encrypting. The
            // notification uses the literal name "Password", not PasswordEncrypted.
            value = StringUtility.TrimInvisible(value ?? string.Empty);
            PasswordEncrypted = ProgramCore.CryptoProvider.Encrypt(value, CryptoDataType.Pass);
            RaisePropertyChanged("Password");
        }
    }

    public string? ProxyLkId
    {
        get => _proxyLKId;
        set
        {
            // Case-insensitive comparison. When the current value is null, every assignment is
            // stored, including null.
            if (_proxyLKId != null && _proxyLKId.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _proxyLKId = value;
        }
    }
    #region Themes
    public ThemeType? Theme
    {
        get => _theme;
        set
        {
            // With DisableThemeChangeEvent set, the new value is stored but the theme is not
            // applied and no change notification is raised.
            if (_theme == value)
            {
                return;
            }

            _theme = value;

            if (ProgramCore.ThemesManager.DisableThemeChangeEvent)
            {
                return;
            }

            // sillentMode is true only while LoadFromDB runs, so the load-time apply is flagged
            // differently from a user change.
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.App, sillentMode);

            RaisePropertyChanged();
        }
    }

    public DOMThemeType? DOMTheme
    {
        get => _domTheme;
        set
        {

            // Assigning the same value still refreshes the title. For Custom it re-runs
            // UpdateTheme so that whatever DomViewModel.DefaultSettings now holds is applied even
            // though the enum value did not change.
            if (_domTheme == value)
            {
                UpdateDOMThemeTitle();
                if (value == DOMThemeType.Custom)
                {
                    ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM, false);
                }

                return;
            }

            _domTheme = value;

            if (ProgramCore.ThemesManager.DisableThemeChangeEvent)
            {
                return;
            }

            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM, false);

            RaisePropertyChanged();
            // The title is refreshed after UpdateTheme so it reflects the settings the theme
            // manager just applied.
            UpdateDOMThemeTitle();
        }
    }

    public ChartThemeType? ChartTheme
    {
        get => _chartTheme;
        set
        {
            if (_chartTheme == value)
            {
                return;
            }

            _chartTheme = value;

            if (ProgramCore.ThemesManager.DisableThemeChangeEvent)
            {
                return;
            }

            // ChartTheme and VChartTheme both apply through ThemesProviderType.Chart, so changing
            // either refreshes the same chart provider.
            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);

            RaisePropertyChanged();
        }
    }

    public VChartThemeType? VChartTheme
    {
        get => _vChartTheme;
        set
        {
            // Same pattern as DOMTheme. Re-assigning Custom re-applies the chart theme built from
            // ThemeSettings.Instance and refreshes the title.
            if (_vChartTheme == value)
            {
                UpdateVChartThemeTitle();
                if (value == VChartThemeType.Custom)
                {
                    ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
                }

                return;
            }

            _vChartTheme = value;

            if (ProgramCore.ThemesManager.DisableThemeChangeEvent)
            {
                return;
            }

            ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);

            RaisePropertyChanged();
            UpdateVChartThemeTitle();
        }
    }

    public string Font
    {
        get => _font;
        set
        {
            if (string.Equals(_font, value, StringComparison.Ordinal))
            {
                return;
            }

            _font = value;

            RaisePropertyChanged();
        }
    }

    public int? AppFontSize
    {
        // Reads as 11 while nothing is stored, so the getter never returns null. This is what lets
        // SaveToDB use AppFontSize!.Value.
        [return: NotNull]
        get => _appFontSize ?? 11;
        set
        {
            if (_appFontSize == value)
            {
                return;
            }

            // A null assignment means the minimum size rather than "unset". Any value is clamped
            // to 6–36; for example 40 is stored as 36 and 3 is stored as 6.
            value ??= 6;

            _appFontSize = Math.Clamp(value.Value, 6, 36);

            RaisePropertyChanged();
        }
    }
    #endregion Themes

    /// <summary>
    /// Display server time in status bar
    /// </summary>
    public bool DisplayTime
    {
        get => _displayTime;
        set => this.RaiseAndSetIfChanged(ref _displayTime, value);
    }

    /// <summary>
    /// Display consolidated fin results in status bar
    /// </summary>
    public bool DisplayFinResults
    {
        get => _displayFinResults;
        set => this.RaiseAndSetIfChanged(ref _displayFinResults, value);
    }

    public TimeZoneType TimeZone
    {
        get => _timeZone;
        set => this.RaiseAndSetIfChanged(ref _timeZone, value);
    }

    /// <summary>
    /// Program Always On Top 
    /// </summary>
    public bool DisplayOnTop
    {
        get => _displayOnTop;
        set
        {
            if (_displayOnTop == value)
            {
                return;
            }

            _displayOnTop = value;

            // Applied immediately to every main window the docking manager returns, before the
            // notification is raised.
            ProgramCore.DockingManager.GetMainWindows().ForEach(x => x.Topmost = value);

            RaisePropertyChanged();
        }
    }
    /// <summary>
    /// Flag value used synchronizing
    /// </summary>
    public bool UseCloudSync => _useCloudSyncFlag;

    public bool SyncPriceLevels
    {
        get
        {
            // Read once into a local so both flags come from the same config object.
            BraroroCloudConfig cloudConfig = TradingCore.BraroroLK.CloudConfig;

            // Reports on while the server-side state is being switched on, not only once it is
            // enabled, so the toggle does not flip back during the transition.
            return cloudConfig.IsDeviceSyncEnabled || cloudConfig.IsLevelSyncEnabling;
        }
        set
        {
            // The CloudConfig call is started without being awaited. The setter raises no
            // notification itself, so the bound state catches up when UpdateLevelSyncState is
            // called.
            if (SyncPriceLevels != value)
            {
                TradingCore.BraroroLK.CloudConfig.SetDeviceLevelSyncEnabledAsync(value);
            }
        }
    }
    public bool IsLevelSyncToggleEnabled => true;

    /// <summary>
    /// "Disabled on server" needs server settings to be present. Before they arrive, this stays
    /// false and IsLevelSyncStateUnknown covers the case instead.
    /// </summary>
    public bool IsLevelSyncDisabledOnServer => TradingCore.BraroroLK.CloudConfig.HasServerSettings && !TradingCore.BraroroLK.CloudConfig.AreLevelsEnabled;

    /// <summary>
    /// True while no server settings have been received and no sync error is shown.
    /// </summary>
    public bool IsLevelSyncStateUnknown
        => !TradingCore.BraroroLK.CloudConfig.HasServerSettings
            && !HasLevelSyncError;

    public bool IsLevelPushEnabled => UseCloudSync;

    public bool IsCloudSyncEnabled
    {
        // Combines the manual enable flag with the sync mode. For example, with _settingsEnabled
        // true, UseCloudSync false and a limit warning present, this reads false. The setter only
        // changes _settingsEnabled.
        get => _settingsEnabled && (UseCloudSync || !HasLevelSyncLimitWarning);
        set
        {
            if (_settingsEnabled == value)
            {
                return;
            }

            _settingsEnabled = value;

            RaisePropertyChanged();
        }
    }
    #region External Linking

    public bool AllowExternaLinking
    {
        get => _allowExternalLinking;
        set
        {
            if (_allowExternalLinking == value)
            {
                return;
            }

            _allowExternalLinking = value;

            // Turning linking off detaches every link listener currently linked to the external
            // API server's sender ID, leaving links to other senders alone.
            if (!value)
            {
                var exServerSenderID = ProgramCore.ExternalAPIServer.SenderID;
                var linkListenerGroups = ProgramCore.DockingManager.GetLinkListeneres();

                foreach (var linkListener in linkListenerGroups)
                {
                    if (string.Equals(linkListener.LinkedSenderID, exServerSenderID, StringComparison.Ordinal))
                    {
                        // An empty sender ID marks the listener as unlinked.
                        linkListener.LinkedSenderID = string.Empty;
                    }
                }
            }

            RaisePropertyChanged();
        }
    }
    #endregion External Linking

    public bool TabClosingConfirmation
    {
        get => _tabClosingConfirmation;
        set
        {
            if (_tabClosingConfirmation == value)
            {
                return;
            }

            _tabClosingConfirmation = value;

            RaisePropertyChanged();
        }
    }

    public string? SkippedUpdateVersion
    {
        get => _skippedUpdateVersion;
        set => _skippedUpdateVersion = value;
    }

    public string LastWorkingBraroroApiDomain
    {
        get => _lastWorkingBraroroApiDomain;
        set
        {
            // Case-insensitive comparison. When the current value is null, every assignment is
            // stored.
            if (_lastWorkingBraroroApiDomain != null && _lastWorkingBraroroApiDomain.Equals(value, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastWorkingBraroroApiDomain = value;
        }
    }

    [IgnoreDataMember]
    public bool IsDOMThemesOpened
    {
        // Not persisted. The setter raises on every assignment, even when the value is unchanged.
        get => _isDomThemesOpened;
        set
        {
            _isDomThemesOpened = value;
            RaisePropertyChanged();
        }
    }

    [IgnoreDataMember]
    public bool IsVChartThemesOpened
    {
        get => _isVChartThemesOpened;
        set
        {
            _isVChartThemesOpened = value;
            RaisePropertyChanged();
        }
    }

    [IgnoreDataMember]
    internal bool IsTradingViewCharts => ProgramCore.ConfigManager.Chart.TradingViewCharts;

    internal ReactiveCommand<Unit, Unit> InitializeDefaultCommand { get; private set; }

    public GeneralConfig()
    {
        // The command resets the editable settings through InitializeDefault.
        InitializeDefaultCommand = ReactiveCommand.Create(InitializeDefault);

        // Starts with every ExchangeType selected. LoadFromDB replaces it only when a stored row
        // exists.
        ListingsExchangesFilter = [.. EnumsNET.Enums.GetValues<ExchangeType>()];
    }

    /// <summary>
    /// Builds the row key from the class name and the first argument only, for example
    /// "GeneralConfig.Theme" or "GeneralConfig.DOMWindow.Title". Any further arguments are ignored,
    /// and an empty array throws IndexOutOfRangeException.
    /// </summary>
    public string GetPropertyID(params object[] properties) => $"{GetType().Name}.{properties[0]}";

    /// <summary>
    /// Replaces just the skipped-version row without rewriting the other settings. It only stages
    /// the removal and addition on the context; nothing is written until the caller saves the
    /// context.
    /// </summary>
    public void UpdateSkippedVersion(DbContext context, string? skippedVersion)
    {
        SkippedUpdateVersion = skippedVersion;

        var propertyName = GetPropertyID(nameof(SkippedUpdateVersion));

        // Deletes any existing rows for this key first, so the Add below leaves a single row with
        // this key.
        var versPoints = context.Set<DBSettingItem>().Where(x => propertyName == x.ID);
        context.RemoveRange(versPoints);
        context.Add(new DBSettingItem(GetPropertyID(nameof(SkippedUpdateVersion)), SkippedUpdateVersion ?? string.Empty));
    }

    public async Task RetryLevelSyncAsync()
    {
        if (HasLevelSyncLimitWarning)
        {
            return;
        }

        if (!IsCloudSyncEnabled)
        {
            return;
        }

        IsCloudSyncEnabled = false;

        try
        {
            using var syncCts = new CancellationTokenSource(TimeSpan.FromSeconds(90));

            BraroroCloudConfig cloudConfig = TradingCore.BraroroLK.CloudConfig;

            if (UseCloudSync)
            {
                await cloudConfig.SynchronizeLevelsAsync(syncCts, nameof(RetryLevelSyncAsync)).ConfigureAwait(false);
            }
            else
            {
                cloudConfig.DeviceSyncChanged();
                await cloudConfig.InitializeAsync(syncCts).ConfigureAwait(false);
            }
        }
        finally
        {
            IsCloudSyncEnabled = true;
        }
    }

    public void SaveToDB(DbContext context)
    {
        // Values are written as strings. Booleans use bool.ToString ("True"/"False"), numbers use
        // the invariant culture, and null themes fall back to a fixed default theme.
        context.AddRange(
                        new DBSettingItem(GetPropertyID(nameof(Theme)), Theme?.AsString() ?? ThemeType.Obsidian.AsString()),
                        new DBSettingItem(GetPropertyID(nameof(DOMTheme)), DOMTheme?.AsString() ?? DOMThemeType.Obsidian.AsString()),
                        new DBSettingItem(GetPropertyID(nameof(ChartTheme)), ChartTheme?.AsString() ?? ChartThemeType.Dark.AsString()),
                        new DBSettingItem(GetPropertyID(nameof(VChartTheme)), VChartTheme?.AsString() ?? VChartThemeType.Asphalt.AsString()),

                        new DBSettingItem(GetPropertyID(nameof(Font)), Font),
                        new DBSettingItem(GetPropertyID(nameof(AppFontSize)), AppFontSize!.Value.ToString(CultureInfo.InvariantCulture)),

                        new DBSettingItem(GetPropertyID(nameof(DisplayTime)), DisplayTime.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(DisplayFinResults)), DisplayFinResults.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(TimeZone)), TimeZone.AsString()),

                        new DBSettingItem(GetPropertyID(nameof(DisplayOnTop)), DisplayOnTop.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(SkippedUpdateVersion)), SkippedUpdateVersion ?? string.Empty),
                        new DBSettingItem(GetPropertyID(nameof(Language)), Language),

                        new DBSettingItem(GetPropertyID(nameof(ProgramCore.Version)), ProgramCore.Version),
                        new DBSettingItem(GetPropertyID(nameof(SymbolsSelectorQuotesFilter)), DBSettingItemBase.ToString(SymbolsSelectorQuotesFilter)),
                        new DBSettingItem(GetPropertyID(nameof(SymbolsSelectorExchangesFilter)), DBSettingItemBase.ToString(SymbolsSelectorExchangesFilter)),
                        new DBSettingItem(GetPropertyID(nameof(SymbolsSelectorHeight)), SymbolsSelectorHeight.ToString(CultureInfo.InvariantCulture)),

                        new DBSettingItem(GetPropertyID(nameof(ListingsExchangesFilter)), DBSettingItemBase.ToString(ListingsExchangesFilter)),

                        new DBSettingItem(GetPropertyID(nameof(AllowExternaLinking)), AllowExternaLinking.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(TabClosingConfirmation)), TabClosingConfirmation.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsMexcInit)), IsMexcInit.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsHyperliquidInit)), IsHyperliquidInit.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsKucoinInit)), IsKucoinInit.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsAsterInit)), IsAsterInit.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsUpBitInit)), IsUpBitInit.ToString()),

                        new DBSettingItem(GetPropertyID(nameof(IsBingXInit)), IsBingXInit.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(IsBinanceAlphaInit)), IsBinanceAlphaInit.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(IsKrakenInit)), IsKrakenInit.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(IsCoinbaseInit)), IsCoinbaseInit.ToString()),
                        new DBSettingItem(GetPropertyID(nameof(LastUsedBraroroTeam)), LastUsedBraroroTeam ?? BraroroTeams.DefaultTeamUid),
                        new DBSettingItem(GetPropertyID(nameof(ProxyLkId)), ProxyLkId ?? string.Empty),
                        new DBSettingItem(GetPropertyID(nameof(LastWorkingBraroroApiDomain)), LastWorkingBraroroApiDomain ?? string.Empty),

                        new DBSettingItem(GetPropertyID(nameof(GroupSymbolsSelectorHeight)), GroupSymbolsSelectorHeight.ToString(CultureInfo.InvariantCulture))
                        );
        // Unlike the AddRange rows, this key is updated in place when the context already tracks
        // it.
        SaveDeviceLevelSyncPreferences(context);
        // сохраняем темы Doom, id темы в "DOMWindow.Title"
        if (DOMTheme == DOMThemeType.Custom)
        {
            // The custom theme is stored by title only. SetUserDOMTheme later finds it by that
            // title among the user themes saved below.
            context.Add(new DBSettingItem(GetDOMWindowID(), DomViewModel.DefaultSettings.Title));
        }
        // сохраняем темы VChart, id темы в "ChartWindowNew.Title"
        if (VChartTheme == VChartThemeType.Custom)
        {
            context.Add(new DBSettingItem(GetChartWindowID(), ThemeSettings.Instance.Title));
        }

        // Writes only AutoLogin. Login and PasswordEncrypted are not written here.
        SaveCredentialsToDB(context);
        SaveUserDomThemes(context);
        SaveUserVChartThemes(context);

        // Cleared last, so these flags report changes made after this save.
        SymbolsSelectorWasChanged = false;
        GroupSymbolsSelectorWasChanged = false;
    }

    public void LoadFromDB(DbContext context)
    {
        // Set before any setter runs and reset in finally, so only theme applies during this load
        // see it as true.
        sillentMode = true;
        try
        {
            // Loaded first so the preferences are in place even if a later step throws.
            LoadDeviceLevelSyncPreferences(context);

            // A missing or unreadable row falls back to Asphalt. Going through the setter applies
            // the theme immediately unless the themes manager has changes disabled.
            Theme = context.Find<DBSettingItem>(GetPropertyID(nameof(Theme)))?.Data?.FromString(ThemeType.Asphalt) ?? ThemeType.Asphalt;
            DOMTheme = context.Find<DBSettingItem>(GetPropertyID(nameof(DOMTheme)))?.Data?.FromString(DOMThemeType.Asphalt) ?? DOMThemeType.Asphalt;
            ChartTheme = context.Find<DBSettingItem>(GetPropertyID(nameof(ChartTheme)))?.Data?.FromString(ChartThemeType.Dark) ?? ChartThemeType.Dark;
            VChartTheme = context.Find<DBSettingItem>(GetPropertyID(nameof(VChartTheme)))?.Data?.FromString(VChartThemeType.Asphalt) ?? VChartThemeType.Asphalt;
            var font = context.Find<DBSettingItem>(GetPropertyID(nameof(Font)))?.Data ?? DefaultFont;
            Font = font;

            // These two stored font names are replaced with "Segoe UI Variable".
            if (Font is "SegoeVariableUI" or "SegoeUI")
            {
                Font = "Segoe UI Variable";
            }

            var appFontSizeProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(AppFontSize)));

            // A missing or non-integer row becomes 11. Parsed values still pass through the
            // setter's 6–36 clamp, so a stored 50 loads as 36.
            AppFontSize = appFontSizeProperty is not null && int.TryParse(appFontSizeProperty.Data, CultureInfo.InvariantCulture, out var size) ? size : 11;

            var displayTimeProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(DisplayTime)));

            // bool.TryParse accepts "True"/"False" in any case, matching what SaveToDB writes. A
            // missing or unparsable row defaults to true.
            DisplayTime = displayTimeProperty is not null && bool.TryParse(displayTimeProperty.Data, out var displayTimeBool) ? displayTimeBool : true;

            var displayFinResultsProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(DisplayFinResults)));

            DisplayFinResults = displayFinResultsProperty is not null && bool.TryParse(displayFinResultsProperty.Data, out var finResultsBool) ? finResultsBool : true;

            var timeZoneProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(TimeZone)));

            // A present row is handed to FromString with UTC as its fallback. Only a missing row
            // skips that call.
            TimeZone = timeZoneProperty is null ? TimeZoneType.UTC : timeZoneProperty.Data.FromString(TimeZoneType.UTC);

            var displayOnTopProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(DisplayOnTop)));

            DisplayOnTop = displayOnTopProperty is not null && bool.TryParse(displayOnTopProperty.Data, out var displayOnTopBool) ? displayOnTopBool : false;

            var skippedUpdateVersion = context.Find<DBSettingItem>(GetPropertyID(nameof(SkippedUpdateVersion)));

            SkippedUpdateVersion = skippedUpdateVersion?.Data;

            var symbolsSelectorQuotesFilter = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolsSelectorQuotesFilter)));
            // Assigning a new set passes the reference check in the setter and sets the changed
            // flag. The finally block clears it again.
            SymbolsSelectorQuotesFilter = symbolsSelectorQuotesFilter == null
                 ? new HashSet<string>(StringComparer.Ordinal)
                 : symbolsSelectorQuotesFilter.FromStringToValues<string>().ToHashSet(StringComparer.Ordinal);

            var symbolsSelectorExchangesFilter = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolsSelectorExchangesFilter)));
            // With no stored filter every exchange is selected. The Is*Init checks below may then
            // append more entries to this same list.
            SymbolsSelectorExchangesFilter = symbolsSelectorExchangesFilter == null
                 ? [.. EnumsNET.Enums.GetValues<ExchangeType>()]
                 : symbolsSelectorExchangesFilter.FromStringToValues<ExchangeType>().ToList();

            var isMexcInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsMexcInit)));

            IsMexcInit = isMexcInitData is not null && bool.TryParse(isMexcInitData.Data, out var isMexcInitBool) ? isMexcInitBool : false;

            // First load without this flag: the exchange is added to the selector filter once, and
            // the flag is set so SaveToDB stores True and later loads skip the add.
            if (!IsMexcInit)
            {
                IsMexcInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Mexc);
            }

            var isKuCoinInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsKucoinInit)));

            IsKucoinInit = isKuCoinInitData is not null && bool.TryParse(isKuCoinInitData.Data, out var isKuCoinInitBool) ? isKuCoinInitBool : false;

            if (!IsKucoinInit)
            {
                IsKucoinInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Kucoin);
            }

            var isHyperliquidInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsHyperliquidInit)));

            IsHyperliquidInit = isHyperliquidInitData is not null && bool.TryParse(isHyperliquidInitData.Data, out var isHyperliquidInitBool) ? isHyperliquidInitBool : false;


            if (!IsHyperliquidInit)
            {
                IsHyperliquidInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Hyperliquid);
            }

            var isAsterInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsAsterInit)));

            IsAsterInit = isAsterInitData is not null && bool.TryParse(isAsterInitData.Data, out var isAsterInitBool) ? isAsterInitBool : false;


            if (!IsAsterInit)
            {
                IsAsterInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Aster);
            }

            var isUpBitInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsUpBitInit)));

            IsUpBitInit = isUpBitInitData is not null && bool.TryParse(isUpBitInitData.Data, out var isUpBitInitBool) ? isUpBitInitBool : false;
            if (!IsUpBitInit)
            {
                IsUpBitInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.UpBit);
            }

            var isBingXInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsBingXInit)));

            IsBingXInit = isBingXInitData is not null && bool.TryParse(isBingXInitData.Data, out var isBingXInitBool) ? isBingXInitBool : false;

            if (!IsBingXInit)
            {
                IsBingXInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.BingX);
            }

            var isKrakenInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsKrakenInit)));

            IsKrakenInit = isKrakenInitData is not null && bool.TryParse(isKrakenInitData.Data, out var isKrakenInitBool) ? isKrakenInitBool : false;

            if (!IsKrakenInit)
            {
                IsKrakenInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Kraken);
            }


            var lastUsedBraroroTeam = context.Find<DBSettingItem>(GetPropertyID(nameof(LastUsedBraroroTeam)))?.Data;
            // An empty string is treated like a missing row and replaced with the default team
            // UID.
            LastUsedBraroroTeam = string.IsNullOrEmpty(lastUsedBraroroTeam) ? BraroroTeams.DefaultTeamUid : lastUsedBraroroTeam;

            var proxyId = context.Find<DBSettingItem>(GetPropertyID(nameof(ProxyLkId)));
            // A missing row stores an empty string, not null. Because the field starts null, this
            // assignment is always taken.
            ProxyLkId = proxyId == null ? string.Empty : proxyId.Data;

            var isBinanceAlphaInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsBinanceAlphaInit)));

            IsBinanceAlphaInit = isBinanceAlphaInitData is not null && bool.TryParse(isBinanceAlphaInitData.Data, out var isBinanceAlphaInitBool) ? isBinanceAlphaInitBool : false;

            if (!IsBinanceAlphaInit)
            {
                IsBinanceAlphaInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.BinanceAlpha);
            }

            var isCoinbaseInitData = context.Find<DBSettingItem>(GetPropertyID(nameof(IsCoinbaseInit)));

            IsCoinbaseInit = isCoinbaseInitData is not null && bool.TryParse(isCoinbaseInitData.Data, out var isCoinbaseInitBool)
                ? isCoinbaseInitBool
                : false;
            if (!IsCoinbaseInit)
            {
                IsCoinbaseInit = true;
                SymbolsSelectorExchangesFilter.Add(ExchangeType.Coinbase);
            }

            var lastWorkingBraroroApiDomain = context.Find<DBSettingItem>(GetPropertyID(nameof(LastWorkingBraroroApiDomain)));
            LastWorkingBraroroApiDomain = lastWorkingBraroroApiDomain == null ? string.Empty : lastWorkingBraroroApiDomain.Data;

            var symbolsSelectorHeightProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(SymbolsSelectorHeight)));

            // A missing or unparsable row falls back to 250.
            SymbolsSelectorHeight = symbolsSelectorHeightProperty is not null && double.TryParse(symbolsSelectorHeightProperty.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out var symbolsSelectorHeightInt)
                ? symbolsSelectorHeightInt
                : DefaultSymbolsSelectorHeight;

            var groupSymbolsSelectorHeightProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(GroupSymbolsSelectorHeight)));

            // Three cases. With no row, the group height copies the symbols selector height just
            // loaded, for example 300. With a parsable row, that value is used. With an unparsable
            // row, it falls back to 260.
            GroupSymbolsSelectorHeight = groupSymbolsSelectorHeightProperty == null
                ? SymbolsSelectorHeight
                : groupSymbolsSelectorHeightProperty is not null && double.TryParse(groupSymbolsSelectorHeightProperty.Data.ToCulteredNumberStr(), CultureInfo.InvariantCulture, out var groupSymbolsSelectorHeightInt)
                ? groupSymbolsSelectorHeightInt
                : DefaultGroupSymbolsSelectorHeight;

            var listingsExchangesFilterData = context.Find<DBSettingItem>(GetPropertyID(nameof(ListingsExchangesFilter)));
            // Without a stored row every exchange is listed. Otherwise the saved set replaces the
            // constructor's full set.
            ListingsExchangesFilter = listingsExchangesFilterData == null
                 ? [.. EnumsNET.Enums.GetValues<ExchangeType>()]
                 : listingsExchangesFilterData.FromStringToHashEnum<ExchangeType>();

            // Order matters. Restored credentials are applied first, and user themes are loaded
            // before SetUserDOMTheme and SetUserVChartTheme look up a custom theme by title among
            // them.
            LoadCredentialsFromDB(context);
            SetUserDomThemes(context);
            SetUserDOMTheme(context);
            SetUserVChartThemes(context);
            SetUserVChartTheme(context);


            var language = context.Find<DBSettingItem>(GetPropertyID(nameof(Language)));
            // With no stored row the language is detected from the locale. The static setter
            // switches the localizer only if the value differs.
            Language = language == null ? Localizer.DetectLocale() : language.Data;

            var lastVersion = context.Find<DBSettingItem>(GetPropertyID(nameof(ProgramCore.Version)));
            // The row is keyed by "Version", the name of ProgramCore.Version, which SaveToDB
            // writes.
            LastVersion = lastVersion == null ? string.Empty : lastVersion.Data;


            var allowExternaLinkingProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(AllowExternaLinking)));

            // On a new instance the field is already false, so assigning false here returns early
            // and does not detach any existing links before the check below.
            AllowExternaLinking = allowExternaLinkingProperty is not null && bool.TryParse(allowExternaLinkingProperty.Data, out var allowExternaLinkingBool) ? allowExternaLinkingBool : false;

            // If a link listener is still linked to the external API server, linking is turned
            // back on so that link is kept rather than contradicted by the setting.
            if (!AllowExternaLinking)
            {
                var exServerSenderID = ProgramCore.ExternalAPIServer.SenderID;
                var linkedListenerGroups = ProgramCore.DockingManager.GetLinkListeneres();

                foreach (var linkedListener in linkedListenerGroups)
                {
                    if (string.Equals(linkedListener.LinkedSenderID, exServerSenderID, StringComparison.Ordinal))
                    {
                        AllowExternaLinking = true;
                        break;
                    }
                }
            }

            var tabClosingConfirmationProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(TabClosingConfirmation)));

            // Defaults to true when the row is missing or unparsable. Otherwise the stored value
            // is used.
            TabClosingConfirmation = tabClosingConfirmationProperty is null || !bool.TryParse(tabClosingConfirmationProperty.Data, out var tabClose) || tabClose;
        }
        catch (Exception ex)
        {
            // Outside the crypto product the error is only logged. Steps after the failing one are
            // skipped, and those properties keep their current values.
            ProgramCore.LogManager.Logging(AppNotification.DBLoadingConfigError, ex);

            if (ProductContext.Current.IsCrypto)
            {
                throw;
            }
        }
        finally
        {
            // Setters run during load set these flags, so they are cleared here whether or not
            // loading succeeded.
            SymbolsSelectorWasChanged = false;
            GroupSymbolsSelectorWasChanged = false;

            sillentMode = false;
        }

    }
    #region Methods    
    /// <summary>
    /// Each theme gets a freshly generated key on every save, so the keys are not stable between
    /// saves. Themes are matched only by their content, such as Title.
    /// </summary>
    private static void SaveUserDomThemes(DbContext context)
    {
        foreach (var theme in DomViewModel.UserThemes)
        {
            context.Add(new DBUserDOMTheme(GuidUtility.GenerateNotCryptoQualityGuid().ToString(), theme.SerializeUtf16()));
        }
    }

    private static void SetUserDomThemes(DbContext context)
    {
        // The cast assumes an AppConfigDBContext. With any other context, as yields null and
        // accessing DOMThemes throws NullReferenceException.
        var userThemes = (context as AppConfigDBContext)!.DOMThemes;

        foreach (var theme in userThemes)
        {
            // Rows that deserialize to null are skipped.
            var userTheme = VisualSettings.Deserialize(theme.Theme);
            if (userTheme != null)
            {
                DomViewModel.InitUserTheme(userTheme);
                // Appended to whatever UserThemes already holds; the collection is not cleared
                // first.
                DomViewModel.UserThemes.Add(userTheme);
            }
        }

        // Replaces the collection with a new instance sorted by CreationDate. Code holding the old
        // instance keeps the unsorted list.
        DomViewModel.UserThemes = new(DomViewModel.UserThemes.OrderBy(x => x.CreationDate));
    }

    private static void SaveUserVChartThemes(DbContext context)
    {
        foreach (var theme in ChartViewModelNew.UserThemes)
        {
            context.Add(new DBUserVChartTheme(GuidUtility.GenerateNotCryptoQualityGuid().ToString(), theme.SerializeUtf16()));
        }
    }

    private static void SetUserVChartThemes(DbContext context)
    {
        // Same cast assumption as SetUserDomThemes, here for the VChart theme table.
        var userThemes = (context as AppConfigDBContext)!.VChartThemes;

        foreach (var theme in userThemes)
        {
            var userTheme = ThemeSettings.Deserialize(theme.Theme);
            if (userTheme != null)
            {
                ChartViewModelNew.InitUserTheme(userTheme);
                ChartViewModelNew.UserThemes.Add(userTheme);
            }
        }

        // Sorted by CreationDate into a new AvaloniaList, which replaces the static collection.
        ChartViewModelNew.UserThemes = new AvaloniaList<ThemeSettings>(ChartViewModelNew.UserThemes.OrderBy(x => x.CreationDate));
    }

    private void SaveCredentialsToDB(DbContext context)
    {
        context.AddRange(new DBSettingItem(GetPropertyID(nameof(AutoLogin)), AutoLogin.ToString()));
    }

    private void LoadCredentialsFromDB(DbContext context)
    {
        // Values restored by Program take precedence over stored rows. Program.ClearRestored runs
        // on every path, so they are applied only once.
        if (Program.RestoredIsAutologin.HasValue)
        {
            AutoLogin = Program.RestoredIsAutologin.Value;
        }
        else
        {
            var autoLoginProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(AutoLogin)));

            // If the row is missing or unparsable, the crypto product keeps the current AutoLogin
            // value and other products default to true.
            AutoLogin = autoLoginProperty is not null && bool.TryParse(autoLoginProperty.Data, out var autoLoginBool)
                ? autoLoginBool
                : ProductContext.Current.IsCrypto ? AutoLogin : true;
        }

        // The crypto product stops here, so Login and PasswordEncrypted are not loaded for it.
        if (ProductContext.Current.IsCrypto)
        {
            Program.ClearRestored();
            return;
        }

        if (Program.RestoredLogin != null)
        {
            Login = Program.RestoredLogin;
        }
        else
        {
            var loginProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(Login)));
            Login = loginProperty != null ? loginProperty.Data : "";
        }

        if (Program.RestoredPassword != null)
        {
            // Assigned to PasswordEncrypted directly rather than through Password, so the restored
            // value is used as ciphertext and is not encrypted a second time.
            PasswordEncrypted = Program.RestoredPassword;
        }
        else
        {
            var passwordProperty = context.Find<DBSettingItem>(GetPropertyID(nameof(PasswordEncrypted)));
            PasswordEncrypted = passwordProperty != null ? passwordProperty.Data : "";
        }

        Program.ClearRestored();
    }

    private string GetDOMWindowID() => GetPropertyID("DOMWindow.Title");

    private string GetChartWindowID() => GetPropertyID("ChartWindowNew.Title");

    /// <summary>
    /// Runs only when the stored DOM theme is Custom. It relies on SetUserDomThemes having already
    /// filled DomViewModel.UserThemes.
    /// </summary>
    private void SetUserDOMTheme(DbContext context)
    {
        if (DOMTheme.GetValueOrDefault() != DOMThemeType.Custom)
        {
            return;
        }

        var themeTitleProperty = context.Find<DBSettingItem>(GetDOMWindowID());
        var themeTitle = themeTitleProperty == null ? string.Empty : themeTitleProperty.Data;

        // Exact, case-sensitive title match. When there is no title row, the empty title usually
        // matches nothing.
        var userTheme = DomViewModel.UserThemes.FirstOrDefault(x => x.Title.Equals(themeTitle, StringComparison.Ordinal));

        if (userTheme == null)
        {
            // When the saved custom theme is not found, the theme falls back to Asphalt through
            // the setter.
            DOMTheme = DOMThemeType.Asphalt;
        }
        else
        {
            DomViewModel.DefaultSettings = userTheme;
        }

        // Applied whether or not the custom theme was found, so the DOM always reflects the
        // outcome of the lookup.
        ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.DOM, false);
    }

    /// <summary>
    /// Chart counterpart of SetUserDOMTheme. It needs ChartViewModelNew.UserThemes to be loaded
    /// first, and on a match it replaces the static ThemeSettings.Instance.
    /// </summary>
    private void SetUserVChartTheme(DbContext context)
    {
        if (VChartTheme.GetValueOrDefault() != VChartThemeType.Custom)
        {
            return;
        }

        var themeTitleProperty = context.Find<DBSettingItem>(GetChartWindowID());
        var themeTitle = themeTitleProperty == null ? string.Empty : themeTitleProperty.Data;

        var userTheme = ChartViewModelNew.UserThemes.FirstOrDefault(x => x.Title.Equals(themeTitle, StringComparison.Ordinal));

        if (userTheme == null)
        {
            VChartTheme = VChartThemeType.Asphalt;
        }
        else
        {
            ThemeSettings.Instance = userTheme;
        }

        ProgramCore.ThemesManager.UpdateTheme(ThemesProviderType.Chart, false);
    }

    /// <summary>
    /// Null means no preference has been recorded for this account, which is different from an
    /// explicit false.
    /// </summary>
    internal bool? GetDeviceLevelSyncPreference(string accountKey)
    {
        using var scope = _deviceLevelSyncPreferenceLock.EnterScope();

        return _deviceLevelSyncPreferences.TryGetValue(accountKey, out var value) ? value : null;
    }

    internal void SetDeviceLevelSyncPreference(string accountKey, bool? enabled)
    {
        using var scope = _deviceLevelSyncPreferenceLock.EnterScope();

        // Passing null removes the entry and returns to the "no preference" state rather than
        // storing false.
        if (enabled is not { } value)
        {
            _deviceLevelSyncPreferences.Remove(accountKey);

            return;
        }

        _deviceLevelSyncPreferences[accountKey] = value;
    }

    internal void SaveDeviceLevelSyncPreferences(DbContext context)
    {
        string json;
        // Only the serialization runs under the lock. The snapshot is then written to the context
        // without holding it.
        using (var scope = _deviceLevelSyncPreferenceLock.EnterScope())
        {
            json = JsonSerializer.Generic.Utf16.Serialize(_deviceLevelSyncPreferences);
        }
        var propertyId = GetPropertyID("DeviceLevelSyncPreferences");
        var dbSettings = context.Find<DBSettingItem>(propertyId);
        if (dbSettings == null)
        {
            context.Add(new DBSettingItem(propertyId, json));
        }
        else
        {
            dbSettings.Data = json;
        }
    }

    /// <summary>
    /// Replaces the whole dictionary. A missing row leaves it empty, which discards any preferences
    /// set before loading.
    /// </summary>
    internal void LoadDeviceLevelSyncPreferences(DbContext context)
    {
        var item = context.Find<DBSettingItem>(GetPropertyID("DeviceLevelSyncPreferences"));

        // The lookup runs before the lock is taken. Only the swap of the dictionary is guarded.
        using var scope = _deviceLevelSyncPreferenceLock.EnterScope();
        _deviceLevelSyncPreferences = item == null
            ? new(StringComparer.Ordinal)
            : JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, bool>>(item.Data);
    }

    /// <summary>
    /// The level-sync properties read CloudConfig directly and raise nothing themselves. Call this
    /// after CloudConfig changes so bindings re-read them.
    /// </summary>
    internal void UpdateLevelSyncState()
    {
        RaisePropertyChanged(nameof(LevelSyncError));
        RaisePropertyChanged(nameof(HasLevelSyncError));
        RaisePropertyChanged(nameof(LevelSyncLimitWarning));
        RaisePropertyChanged(nameof(HasLevelSyncLimitWarning));
        RaisePropertyChanged(nameof(IsCloudSyncEnabled));
        RaisePropertyChanged(nameof(SyncPriceLevels));
        RaisePropertyChanged(nameof(IsLevelSyncToggleEnabled));
        RaisePropertyChanged(nameof(IsLevelSyncDisabledOnServer));
        RaisePropertyChanged(nameof(IsLevelSyncStateUnknown));
    }

    /// <summary>
    /// Changes only the local sync-mode flag and starts no sync call. It raises notifications for
    /// every property that depends on UseCloudSync.
    /// </summary>
    internal void UpdateSilentCloudSync(bool value)
    {
        _useCloudSyncFlag = value;
        RaisePropertyChanged(nameof(UseCloudSync));
        RaisePropertyChanged(nameof(IsLevelPushEnabled));
        RaisePropertyChanged(nameof(IsCloudSyncEnabled));
        UpdateLevelSyncState();
    }

    /// <summary>
    /// Run by InitializeDefaultCommand. Each value goes through its setter, so theme changes are
    /// applied and notifications are raised as usual.
    /// </summary>
    internal void InitializeDefault()
    {
        AutoLogin = true;
        Login = "";
        // Goes through the Password setter, which trims and encrypts, rather than clearing
        // PasswordEncrypted directly.
        Password = "";
        Theme = ThemeType.Asphalt;
        DOMTheme = DOMThemeType.Asphalt;
        ChartTheme = ChartThemeType.Dark;
        VChartTheme = VChartThemeType.Asphalt;
        Font = DefaultFont;
        AppFontSize = 11;

        DisplayTime = true;
        DisplayFinResults = true;
        TimeZone = TimeZoneType.UTC;
        DisplayOnTop = false;

        // The language is only set when the localizer has none, so an existing language choice
        // survives a reset.
        if (string.IsNullOrWhiteSpace(ProgramCore.Localizer.Language))
        {
            Language = Localizer.DetectLocale();
        }
    }

    internal void UpdateDOMThemeTitle()
    {
        RaisePropertyChanged(nameof(DOMThemeTitle));
    }

    internal void UpdateVChartThemeTitle()
    {
        RaisePropertyChanged(nameof(VChartThemeTitle));
    }

    /// <summary>
    /// Lets code outside this class refresh bindings to IsTradingViewCharts after the chart
    /// configuration changes.
    /// </summary>
    internal void RaiseTVChanged() => RaisePropertyChanged(nameof(IsTradingViewCharts));
    #endregion Methods
}
