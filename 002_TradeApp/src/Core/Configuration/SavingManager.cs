/*
 * Decides where settings, cache, logs, sounds and credentials are stored, and saves and loads
 * credentials. In Crypto profile mode, settings and cache live under the current profile folder.
 * Crypto credentials go through a per-profile store split into a bootstrap record (login,
 * password, auto-login) and an account record holding exchange connection keys. Other products
 * keep one encrypted JSON file in the root. LoadCredentials caches the record it reads so that
 * ApplyExchangeCredentials can copy exchange keys once connections exist.
 * ClearCryptoLoginForRestart and CancelCryptoRestartSave drive CanSkipCryptoRestartSave.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using TradeApp.Models.Configuration.Credentials;
using TradeApp.Models.Notification;
using TradeApp.TradingSystem;
using System.Collections.Generic;

namespace TradeApp.Core.Configuration;

internal sealed class SavingManager
{
    private readonly string _rootFolderPath;
    private readonly Lazy<CryptoProfileContext> _cryptoProfile;
    private readonly Lazy<CryptoLegacyMigration> _legacyMigration;
    private readonly Lazy<CryptoProfileCredentialsStore> _cryptoCredentials;
    private readonly Lazy<CryptoProfileFileOperations> _profileFiles;
    private readonly bool _useCryptoProfile;
    /// <summary>
    /// Marked volatile so a write on one thread is seen by reads on another without locking;
    /// ClearCryptoLoginForRestart sets it and CancelCryptoRestartSave clears it.
    /// </summary>
    private volatile bool _cryptoRestartSaveCancelled;

    /// <summary>
    /// Holds the record from the last LoadCredentials call, or null when nothing was read or
    /// reading failed; ApplyExchangeCredentials and PrepareCryptoAuthorization reuse it.
    /// </summary>
    private TradeApp.Models.Configuration.Credentials.CredentialsData? _lastLoadedExchangeCredentials;

    public SavingManager(string rootFolderPath, bool useCryptoProfile = false)
    {
        _rootFolderPath = rootFolderPath;
        // The profile helpers are lazy, so none is built until first accessed; the credentials
        // store and the file operations both touch CryptoProfile and so create it on their first
        // use.
        _cryptoProfile = new Lazy<CryptoProfileContext>(() => new CryptoProfileContext(_rootFolderPath));
        _legacyMigration = new Lazy<CryptoLegacyMigration>(() => new CryptoLegacyMigration(_rootFolderPath));
        _cryptoCredentials = new Lazy<CryptoProfileCredentialsStore>(
            () => new CryptoProfileCredentialsStore(CredentialsPath, CryptoProfile));
        _profileFiles = new Lazy<CryptoProfileFileOperations>(
            () => new CryptoProfileFileOperations(
                CryptoProfile,
                (state, exception) => ProgramCore.LogManager.Logging(
                    AppNotification.CryptoSettingsFileOperation,
                    state,
                    exception)));
        _useCryptoProfile = useCryptoProfile;
    }

    /// <summary>
    /// The credentials file always sits in the root folder, whatever the profile mode, and the path
    /// is cached after first use.
    /// </summary>
    public string CredentialsPath => _credentialsPath ??= Path.Combine(_rootFolderPath, @"DO_NOT_SHARE.securedata");
    private string? _credentialsPath;

    /// <summary>
    /// Computed and created on first access and then cached; profile mode reads
    /// CryptoProfile.Current at that moment, so a later profile change does not move this folder.
    /// </summary>
    public string SettingsPath => _settingsPath ??= _useCryptoProfile
        ? CreateFolder(CryptoProfile.Current.RootPath, "Settings")
        : CreateFolder(_rootFolderPath, "Settings");
    private string? _settingsPath;

    public string LogsPath => _logsPath ??= CreateFolder(_rootFolderPath, "Logs");
    private string? _logsPath;

    public string SoundsPath => _soundsPath ??= CreateFolder(_rootFolderPath, "Sound");
    private string? _soundsPath;

    public string CachePath => _cachePath ??= _useCryptoProfile
        ? CreateFolder(CryptoProfile.Current.RootPath, "Cache")
        : CreateFolder(_rootFolderPath, "Cache");
    private string? _cachePath;

    internal CryptoProfileContext CryptoProfile => _cryptoProfile.Value;

    internal CryptoLegacyMigration LegacyMigration => _legacyMigration.Value;

    internal CryptoProfileCredentialsStore CryptoCredentials => _cryptoCredentials.Value;

    internal CryptoProfileFileOperations ProfileFiles => _profileFiles.Value;

    /// <summary>
    /// True only in profile mode and only once the store reports that the bootstrap login has been
    /// cleared.
    /// </summary>
    internal bool HasClearedCryptoLoginForRestart =>
        _useCryptoProfile && CryptoCredentials.BootstrapLoginCleared;

    /// <summary>
    /// Requires all three conditions: the flag set by ClearCryptoLoginForRestart, a cleared login,
    /// and an application restart in progress.
    /// </summary>
    internal bool CanSkipCryptoRestartSave =>
        _cryptoRestartSaveCancelled &&
        HasClearedCryptoLoginForRestart &&
        ProgramCore.IsRestarting;

    public static void OpenLogsFolder()
    {
        // Windows opens Explorer at the logs folder and macOS uses "open -R" to reveal it, while
        // any other system throws.
        switch (ProgramCore.CurrentOS)
        {
            case Enums.OperatingSystem.Windows:
                Process.Start("explorer.exe", ProgramCore.SavingManager.LogsPath);
                break;
            case Enums.OperatingSystem.MacOSx64 or Enums.OperatingSystem.MacOSarm64:
                Process.Start("open", $"-R \"{ProgramCore.SavingManager.LogsPath}\"");
                break;
            default:
                throw new NotSupportedException("This OS doesn't support. Please contact with developers.");
        }
    }

    #region credentials

    /// <summary>
    /// The overloads default to swallowing errors and also saving the bootstrap record.
    /// </summary>
    internal static void SaveCredentials() => SaveCredentials(false);

    internal static void SaveCredentials(bool throwOnError) => SaveCredentials(throwOnError, true);

    internal static void SaveCredentials(bool throwOnError, bool saveBootstrap)
    {
        // The Crypto product returns silently until user data has been loaded.
        if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
        {
            return;
        }

        try
        {
            ProgramCore.LogManager.Logging(AppNotification.CredentialsSaving);

            // Prop fields are filled only for the prop product, and the exchange credentials come
            // from every connection in storage.
            var model = new CredentialsData()
            {
                Login = ProgramCore.ConfigManager.General.Login,
                PasswordEncrypted = ProgramCore.ConfigManager.General.PasswordEncrypted,
                SelectedPropLoginEnvironment = ProductContext.Current.IsProp
                    ? (int?)ProgramCore.ConfigManager.PropLogin.SelectedEnvironment
                    : null,
                PropLoginCredentials = ProductContext.Current.IsProp
                    ? ProgramCore.ConfigManager.PropLogin.ExportCredentials()
                    : new List<PropBraroroLoginCredentialData>(),

                UserConnectionCredentials = TradingCore.ExchangeUserConnectionStorage.Select(connection => new UserConnectionCredentials()
                    {
                        ID = connection.Settings.ID,
                        APIKey = connection.Settings.Credential.APIKey,
                        APISecretEncrypted = connection.Settings.Credential.APISecretEncrypted,
                        IsPassPhraseRequired = connection.Settings.Credential.PassPhraseRequired,
                        PassPhraseEncrypted = connection.Settings.Credential.PassPhraseEncrypted,
                        IsBrowserUserTokenRequired = connection.Settings.Credential.IsBrowserUserTokenRequired,
                        BrowserUserTokenEncrypted = connection.Settings.Credential.BrowserUserTokenEncrypted,
                        PublicWallet = connection.Settings.Credential.PublicWallet
                    }).ToList(),
            };

            var sm = ProgramCore.SavingManager;
            // Crypto writes the account record, plus the bootstrap record with the current
            // auto-login flag when requested; other products encrypt the whole model into the
            // credentials file.
            if (ProductContext.Current.IsCrypto)
            {
                sm.CryptoCredentials.SaveAccount(model);
                if (saveBootstrap)
                {
                    sm.CryptoCredentials.SaveBootstrap(
                        model.Login,
                        model.PasswordEncrypted,
                        ProgramCore.ConfigManager.General.AutoLogin);
                }
            }
            else
            {
                SaveToFileEncrypted(sm.CredentialsPath, model);
            }

            ProgramCore.LogManager.Logging(AppNotification.CredentialsSaved);
        }
        catch (Exception ex)
        {
            // Errors are always logged and are rethrown only when throwOnError is set.
            ProgramCore.LogManager.Logging(AppNotification.CredentialsSavingException, ex);
            if (throwOnError)
            {
                throw;
            }
        }
    }

    internal static void LoadCredentials()
    {
        // The cache is cleared first so that a failed or empty load leaves no stale record for
        // ApplyExchangeCredentials.
        ProgramCore.SavingManager._lastLoadedExchangeCredentials = null;
        var filePath = ProgramCore.SavingManager.CredentialsPath;
        var type = CryptoDataType.File;
        try
        {
            ProgramCore.LogManager.Logging(AppNotification.CredentialsLoading);

            // Crypto reads only the bootstrap record here, and its exchange keys come later from
            // the account record. For other products a missing file makes File.ReadAllText throw,
            // which the catch below logs.
            var model = ProductContext.Current.IsCrypto
                ? ProgramCore.SavingManager.CryptoCredentials.LoadBootstrap()
                : LoadFromFileEncrypted(filePath, type);
            ProgramCore.SavingManager._lastLoadedExchangeCredentials = model;
            if (model is null)
            {
                return;
            }

            ProgramCore.ConfigManager.General.Login = model.Login ?? string.Empty;
            ProgramCore.ConfigManager.General.PasswordEncrypted = model.PasswordEncrypted ?? string.Empty;
            if (ProductContext.Current.IsCrypto)
            {
                // A bootstrap record without an auto-login value defaults to true.
                ProgramCore.ConfigManager.General.AutoLogin = model.AutoLogin ?? true;
            }

            if (ProductContext.Current.IsProp)
            {
                ProgramCore.ConfigManager.PropLogin.LoadCredentials(
                    model.PropLoginCredentials,
                    model.SelectedPropLoginEnvironment);
            }

            // Non-Crypto products apply exchange keys immediately, while Crypto defers them to a
            // later ApplyExchangeCredentials call.
            if (!ProductContext.Current.IsCrypto)
            {
                ApplyExchangeCredentials();
            }

            ProgramCore.LogManager.Logging(AppNotification.CredentialsLoaded);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CredentialsLoadingException, ex);
        }
    }

    /// <summary>
    /// Applies exchange-specific credentials after the startup exchange list is built.
    /// Shared PropBraroro credentials can be loaded earlier, but exchange fields must be applied
    /// only to the user's own exchange connection. Otherwise a shared startup exchange can leak
    /// one user's credentials into another login.
    /// </summary>
    internal static void ApplyExchangeCredentials()
    {
        var sm = ProgramCore.SavingManager;
        var credentials = sm._lastLoadedExchangeCredentials;
        if (ProductContext.Current.IsCrypto)
        {
            // Crypto always reads the account record fresh and ignores the cached bootstrap
            // record.
            credentials = sm.CryptoCredentials.LoadAccount();
        }
        if (credentials is null)
        {
            return;
        }

        foreach (var item in credentials.UserConnectionCredentials)
        {
            if (item is null)
            {
                continue;
            }
            // Credentials whose ID matches no current connection are skipped, so keys for
            // connections that no longer exist are not applied.
            var exchange = TradingCore.ExchangeUserConnectionStorage[item.ID];
            if (exchange is null)
            {
                continue;
            }

            exchange.Settings.Credential.APIKey = item.APIKey;
            exchange.Settings.Credential.APISecretEncrypted = item.APISecretEncrypted;
            exchange.Settings.Credential.PassPhraseRequired = item.IsPassPhraseRequired;
            exchange.Settings.Credential.PassPhraseEncrypted = item.PassPhraseEncrypted;
            exchange.Settings.Credential.IsBrowserUserTokenRequired = item.IsBrowserUserTokenRequired;
            exchange.Settings.Credential.BrowserUserTokenEncrypted = item.BrowserUserTokenEncrypted;
            exchange.Settings.Credential.PublicWallet = item.PublicWallet;
        }
    }

    /// <summary>
    /// Clears the flag, which makes CanSkipCryptoRestartSave false.
    /// </summary>
    internal void CancelCryptoRestartSave() => _cryptoRestartSaveCancelled = false;

    /// <summary>
    /// Works only in profile mode. It clears the stored bootstrap login and drops the cached
    /// record, so later reads go back to the store, then sets the restart flag.
    /// </summary>
    internal void ClearCryptoLoginForRestart()
    {
        if (!_useCryptoProfile)
        {
            throw new InvalidOperationException("Account switching requires Crypto profile storage.");
        }

        CryptoCredentials.ClearBootstrapLoginForRestart();
        _lastLoadedExchangeCredentials = null;
        _cryptoRestartSaveCancelled = true;
    }

    /// <summary>
    /// Resolves the profile for the email and server, runs legacy migration to get the
    /// authorization path, and reads the startup settings from it. The stored auto-login value is
    /// passed only when the bootstrap login equals the email after normalization; a different or
    /// blank login passes null.
    /// </summary>
    internal CryptoAuthorizationSettings PrepareCryptoAuthorization(
        string email,
        AppAuthorizationServerType serverType)
    {
        var profile = CryptoProfile.GetPaths(email, serverType);
        var authorizationPath = LegacyMigration.Prepare(profile);
        // Prefers the cached record and reads the bootstrap record only when nothing is cached.
        var bootstrap = _lastLoadedExchangeCredentials ?? CryptoCredentials.LoadBootstrap();
        var autoLogin = string.IsNullOrWhiteSpace(bootstrap?.Login) ||
                        !string.Equals(
                            CryptoProfileContext.NormalizeEmail(bootstrap!.Login!),
                            CryptoProfileContext.NormalizeEmail(email),
                            System.StringComparison.Ordinal)
            ? (bool?)null
            : bootstrap?.AutoLogin;
        return CryptoAuthorizationSettings.ReadForStartup(
            authorizationPath,
            autoLogin,
            Program.GetCryptoStartupOperation(profile));
    }

    private static CredentialsData? LoadFromFileEncrypted(string path, CryptoDataType type)
    {
        var decodedText = ProgramCore.CryptoProvider.Decrypt(File.ReadAllText(path), type);
        // Blank decrypted text yields null instead of a deserialization error.
        return string.IsNullOrWhiteSpace(decodedText)
            ? null
            : JsonSerializer.Deserialize<CredentialsData>(decodedText);
    }

    private static void SaveToFileEncrypted(string path, CredentialsData model)
    {
        File.WriteAllText(
            path,
            ProgramCore.CryptoProvider.Encrypt(
                JsonSerializer.Serialize(model),
                CryptoDataType.File));
    }

    #endregion

    private static string CreateFolder(string rootPath, string folderName)
    {
        var path = Path.Combine(rootPath, folderName);
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless.
        Directory.CreateDirectory(path);
        return path;
    }
}
