/*
 * Holds the application's in-memory configuration sections and moves them to and from two
 * databases. The app-config database stores the general, trading, DOM, layout, chart,
 * notification, trade-tape and table sections, plus each exchange's global settings; a separate
 * database stores the proxy list. LoadFromDB fills every section once, checking the app-config
 * file's integrity first. Each save method deletes the rows it owns and rewrites them inside one
 * transaction, and logs and rolls back on failure. App-config saves are serialized by saveLock and
 * flagged by isSaving, while proxy saves use their own flag and no lock.
 */
namespace TradeApp.Core.Configuration;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.DB;
using TradeApp.Core.Product;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.TradingSystem.Exchanges;
using DataModels = TradeApp.Models.Configuration.App;
using TradingCore = TradeApp.TradingSystem.TradingCore;

internal sealed class ConfigManager : IDisposable
{
    /// <summary>
    /// Serializes the app-config writes (full, global, table, skipped-version and sync-preference)
    /// so two transactions never delete and rewrite the same tables at once; SaveProxiesToDB does
    /// not take it.
    /// </summary>
    private readonly Lock saveLock = new();
    /// <summary>
    /// Written under saveLock but read through IsSaving without it, hence volatile; it stays true
    /// for the whole app-config save and is cleared in finally even when the save fails.
    /// </summary>
    private volatile bool isSaving;
    /// <summary>
    /// Proxy-save counterpart of isSaving, kept separate because SaveProxiesToDB runs without
    /// saveLock, so both flags can be true at once.
    /// </summary>
    private volatile bool isProxySaving;
    /// <summary>
    /// Read and written only under saveLock, so it needs no volatile. Only SaveGlobalSettingsToDB
    /// checks it; the other saves ignore it.
    /// </summary>
    private bool deferSaves;

    /// <summary>
    /// Taking saveLock waits for any running save to finish, so once this returns no
    /// global-settings save starts until ResumeDeferredSaves.
    /// </summary>
    internal void PauseDeferredSaves()
    {
        lock (this.saveLock)
        {
            this.deferSaves = true;
        }
    }

    /// <summary>
    /// Saves skipped while paused are not replayed; a caller that needs them written must call a
    /// save again.
    /// </summary>
    internal void ResumeDeferredSaves()
    {
        lock (this.saveLock)
        {
            this.deferSaves = false;
        }
    }

    public ConfigManager()
    {
        // General is created before PropLogin because the PropLogin constructor receives this
        // General instance.
        this.General = new DataModels.GeneralConfig();
        this.PropLogin = new DataModels.PropBraroroLoginSettings(this.General);
        this.Trade = new DataModels.TradingConfig();
        this.DOM = new DataModels.DOMConfig();
        this.Settings = new DataModels.LayoutConfig();
        this.Chart = new DataModels.ChartConfig();
        this.Proxies = new ExchangeProxyStorage();
        this.Notifications = new DataModels.NotificationConfig();
        this.TradeTape = new TradeTapeConfig();
        this.Tables = new DataModels.TablesConfig();
    }

    /// <summary>
    /// True while either an app-config save or a proxy save is running; it is read without locking,
    /// so the value can change right after it is read.
    /// </summary>
    public bool IsSaving => this.isSaving || this.isProxySaving;

    public DataModels.TradingConfig Trade { get; init; }

    public DataModels.DOMConfig DOM { get; init; }

    public DataModels.LayoutConfig Settings { get; init; }

    public DataModels.ChartConfig Chart { get; init; }

    /// <summary>
    /// Excluded from data-contract serialization; proxies are stored only in the proxy database,
    /// written by SaveProxiesToDB and read back in LoadFromDB.
    /// </summary>
    [System.Runtime.Serialization.IgnoreDataMember]
    public ExchangeProxyStorage Proxies { get; }

    public DataModels.GeneralConfig General { get; init; }

    public DataModels.TablesConfig Tables { get; init; }

    public DataModels.NotificationConfig Notifications { get; init; }

    public TradeTapeConfig TradeTape { get; init; }

    internal static bool IsOldVolumeLoaded { get; private set; }

    internal DataModels.PropBraroroLoginSettings PropLogin { get; }

    #region Get

    /// <summary>
    /// Light, Graphite and Asphalt map directly, and any other value falls back to Obsidian.
    /// </summary>
    public static ThemeVariant GetAvaloniaTheme(ThemeType theme) => theme switch
    {
        ThemeType.Light => ThemeVariant.Light,
        ThemeType.Graphite => ThemeVariants.Graphite,
        ThemeType.Asphalt => ThemeVariants.Asphalt,
        _ => ThemeVariants.Obsidian
    };

    /// <summary>
    /// Only two outcomes: the enum's default (zero) value gives Light and every other value gives
    /// Dark, so Graphite and Asphalt are never returned for this type.
    /// </summary>
    public static ThemeVariant GetAvaloniaTheme(ChartThemeType theme) =>
        theme == default(ChartThemeType) ? ThemeVariant.Light : ThemeVariant.Dark;

    /// <summary>
    /// Same mapping rule as the ThemeType overload: three named variants, and Obsidian for anything
    /// else.
    /// </summary>
    public static ThemeVariant GetAvaloniaTheme(DOMThemeType theme) => theme switch
    {
        DOMThemeType.Light => ThemeVariant.Light,
        DOMThemeType.Graphite => ThemeVariants.Graphite,
        DOMThemeType.Asphalt => ThemeVariants.Asphalt,
        _ => ThemeVariants.Obsidian
    };

    public static ThemeVariant GetAvaloniaTheme(VChartThemeType theme) => theme switch
    {
        VChartThemeType.Light => ThemeVariant.Light,
        VChartThemeType.Graphite => ThemeVariants.Graphite,
        VChartThemeType.Asphalt => ThemeVariants.Asphalt,
        _ => ThemeVariants.Obsidian
    };

    #endregion

    #region Save

    /// <summary>
    /// Writes only the skipped version through General in its own transaction, clears no table and
    /// ignores deferSaves, so it still runs while saves are paused.
    /// </summary>
    public void UpdateSkippedVersion(string skippedVersion)
    {
        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.GlobalConfigSaving);

        IDbContextTransaction? transaction = null;

        lock (this.saveLock)
        {
            this.isSaving = true;

            try
            {
                using var appConfigContext = new AppConfigDBContext();
                // If the context or the transaction cannot be created, transaction stays null and
                // the catch passes null to Rollback.
                transaction = appConfigContext.Database.BeginTransaction();

                this.General.UpdateSkippedVersion(appConfigContext, skippedVersion);

                appConfigContext.SaveChanges();
                transaction.Commit();

                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.GlobalConfigSaved);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
                DBUtility.Rollback(transaction, DBUtility.RollbackType.ConfigManager);
            }
            finally
            {
                // Clearing isSaving in finally keeps IsSaving from staying true after an
                // exception.
                transaction?.Dispose();
                this.isSaving = false;
            }
        }
    }

    /// <summary>
    /// Сохранение ВСЕХ глобальных настроек в БД.
    /// </summary>
    public void SaveGlobalSettingsToDB()
    {
        // Crypto builds skip the save until user data has loaded, leaving the stored rows
        // untouched before then.
        if (ProductContext.Current.IsCrypto && !ProgramCore.IsUserDataLoaded)
            return;

        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.GlobalConfigSaving);

        IDbContextTransaction? transaction = null;

        lock (this.saveLock)
        {
            // Checked inside the lock so a pause issued while this call waits for the lock still
            // takes effect; the saving notification above has already been logged by then.
            if (this.deferSaves)
                return;

            this.isSaving = true;

            try
            {
                using var appConfigContext = new AppConfigDBContext();
                transaction = appConfigContext.Database.BeginTransaction();

                // Конфигурация
                appConfigContext.GlobalConfig.ExecuteDelete();
                // These tables are emptied and then rebuilt from memory, so rows for items no
                // longer held in memory disappear. TablesConfig is not cleared here because this
                // method does not write Tables.
                appConfigContext.DOMThemes.ExecuteDelete();
                appConfigContext.VChartThemes.ExecuteDelete();

                this.General.SaveToDB(appConfigContext);
                this.PropLogin.SaveToDB(appConfigContext);
                this.Trade.SaveToDB(appConfigContext);
                this.DOM.SaveToDB(appConfigContext);
                this.Chart.SaveToDB(appConfigContext);
                this.Settings.SaveToDB(appConfigContext);
                this.Notifications.SaveToDB(appConfigContext);
                this.TradeTape.SaveToDB(appConfigContext);

                // Each exchange writes into the same context, so its settings commit or roll back
                // together with the sections above.
                foreach (var ex in TradingCore.ExchangeStorage.GetAll())
                    ex.SaveGlobalSettings(appConfigContext);

                appConfigContext.SaveChanges();
                transaction.Commit();

                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.GlobalConfigSaved);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
                DBUtility.Rollback(transaction, DBUtility.RollbackType.ConfigManager);
            }
            finally
            {
                transaction?.Dispose();
                this.isSaving = false;
            }
        }
    }

    /// <summary>
    /// Сохранение прокси в БД.
    /// </summary>
    public void SaveProxiesToDB() => this.SaveProxiesToDB(throwOnError: false);

    /// <summary>
    /// Сохранение конфигурации таблиц в бд
    /// </summary>
    public void SaveTablesToDB()
    {
        // Logs the same notifications as the full SaveToDB, although only the table configuration
        // is written.
        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerSaving);

        IDbContextTransaction? transaction = null;

        lock (this.saveLock)
        {
            this.isSaving = true;

            try
            {
                using var appConfigContext = new AppConfigDBContext();
                transaction = appConfigContext.Database.BeginTransaction();

                // Конфигурация
                appConfigContext.TablesConfig.ExecuteDelete();

                // Only TablesConfig is cleared and rebuilt, so the other sections in the same
                // database keep their rows.
                this.Tables.SaveToDB(appConfigContext);

                appConfigContext.SaveChanges();
                transaction.Commit();

                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerSaved);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
                DBUtility.Rollback(transaction, DBUtility.RollbackType.ConfigManager);
            }
            finally
            {
                transaction?.Dispose();
                this.isSaving = false;
            }
        }
    }

    /// <summary>
    /// Сохранение ВСЕЙ конфигурации в БД.
    /// </summary>
    public void SaveToDB(bool applyWal = false) => this.SaveToDB(applyWal, throwOnError: false);

    #endregion

    #region Load

    /// <summary>
    /// Загрузка конфигурации из БД
    /// </summary>
    public void LoadFromDB()
    {
        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerLoading);

        // Declared outside the inner try so the finally can dispose it. In a non-crypto build
        // loading can go on with it still null when creating it failed.
        AppConfigDBContext? appConfigContext = null;

        try
        {
            try
            {
                // The integrity check runs only when the settings directory exists, so a first
                // start with no directory creates the context directly. When the check fails,
                // recovery runs before the context is created.
                if (Directory.Exists(ProgramCore.SavingManager.SettingsPath) && !DatabaseRecovery.CheckIntegrity(Path.Combine(ProgramCore.SavingManager.SettingsPath, "general_config.db")))
                {
                    ProgramCore.LogManager.Logging(Models.Notification.AppNotification.AppConfigDBCorruptedException);
                    DatabaseRecovery.HandleAppConfigCorruption();
                }

                appConfigContext = new AppConfigDBContext();
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBLoadingConfigError, ex);

                // Crypto builds rethrow here and the outer catch logs the error a second time
                // before rethrowing. Other builds continue with appConfigContext null, which each
                // section's LoadFromDB then receives.
                if (ProductContext.Current.IsCrypto)
                    throw;
            }

            this.General.LoadFromDB(appConfigContext);
            // PropLogin is loaded only outside crypto builds, though both SaveToDB and
            // SaveGlobalSettingsToDB write it in every build.
            if (!ProductContext.Current.IsCrypto)
                this.PropLogin.LoadFromDB(appConfigContext);
            this.Trade.LoadFromDB(appConfigContext);
            this.DOM.LoadFromDB(appConfigContext);
            this.Settings.LoadFromDB(appConfigContext);
            this.Chart.LoadFromDB(appConfigContext);
            this.Notifications.LoadFromDB(appConfigContext);
            this.TradeTape.LoadFromDB(appConfigContext);

            // InitializeDefault(false) runs right after each exchange's LoadGlobalSettings, so it
            // always follows the loaded settings.
            foreach (var exchange in TradingCore.ExchangeStorage.GetAll())
            {
                exchange.LoadGlobalSettings(appConfigContext);
                exchange.GlobalVolumes.InitializeDefault(false);
            }
            
            this.Tables.LoadFromDB(appConfigContext);

            using var exchangeProxyContext = new ExchangeProxyDBContext();

            // ToList materializes the rows before sorting, so the CreationDate ordering happens in
            // memory and proxies are appended oldest first.
            this.Proxies.AddRange(exchangeProxyContext.Proxies.ToList().OrderBy(x => x.CreationDate));

            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerLoaded);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBLoadingConfigError, ex);

            // Outside crypto builds a load failure is only logged. Sections loaded before the
            // failure keep their values and the rest stay as constructed.
            if (ProductContext.Current.IsCrypto)
                throw;
        }
        finally
        {
            appConfigContext?.Dispose();
        }
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Only Settings is disposed; the other sections are left as they are.
    /// </summary>
    public void Dispose()
    {
        this.Settings.Dispose();
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Neither takes saveLock nor checks deferSaves, so it can overlap with app-config saves. With
    /// throwOnError true it rethrows after the rollback; the public overload passes false.
    /// </summary>
    internal void SaveProxiesToDB(bool throwOnError)
    {
        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ProxiesConfigSaving);

        // Set before the context is created, so IsSaving is already true while the context opens.
        this.isProxySaving = true;

        IDbContextTransaction? transaction = null;

        try
        {
            using var exchangeProxyContext = new ExchangeProxyDBContext();
            transaction = exchangeProxyContext.Database.BeginTransaction();

            // Конфигурация
            exchangeProxyContext.Proxies.ExecuteDelete();
            // The stored proxy table is replaced wholesale by the in-memory list; an empty list
            // leaves the table empty after commit.
            exchangeProxyContext.Proxies.AddRange(this.Proxies);

            exchangeProxyContext.SaveChanges();
            transaction.Commit();

            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ProxiesConfigSaved);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
            DBUtility.Rollback(transaction, DBUtility.RollbackType.ConfigManager);
            if (throwOnError) throw;
        }
        finally
        {
            transaction?.Dispose();
            this.isProxySaving = false;
        }
    }

    /// <summary>
    /// Clears and rewrites everything SaveGlobalSettingsToDB does, plus TablesConfig and Tables, in
    /// one transaction, and does not check deferSaves.
    /// </summary>
    internal void SaveToDB(bool applyWal, bool throwOnError)
    {
        ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerSaving);

        IDbContextTransaction? transaction = null;

        lock (this.saveLock)
        {
            this.isSaving = true;

            try
            {
                using var appConfigContext = new AppConfigDBContext();
                transaction = appConfigContext.Database.BeginTransaction();

                // Конфигурация
                appConfigContext.GlobalConfig.ExecuteDelete();
                appConfigContext.TablesConfig.ExecuteDelete();
                appConfigContext.DOMThemes.ExecuteDelete();
                appConfigContext.VChartThemes.ExecuteDelete();

                this.General.SaveToDB(appConfigContext);
                this.PropLogin.SaveToDB(appConfigContext);
                this.Trade.SaveToDB(appConfigContext);
                this.DOM.SaveToDB(appConfigContext);
                this.Settings.SaveToDB(appConfigContext);
                this.Chart.SaveToDB(appConfigContext);
                this.Notifications.SaveToDB(appConfigContext);
                this.TradeTape.SaveToDB(appConfigContext);
                this.Tables.SaveToDB(appConfigContext);

                foreach (var ex in TradingCore.ExchangeStorage.GetAll())
                    ex.SaveGlobalSettings(appConfigContext);

                appConfigContext.SaveChanges();
                transaction.Commit();

                // Runs only after Commit, so the config rows are already stored. The connection is
                // opened when closed because ApplyWALAndCleanup is handed the raw DbConnection
                // rather than the context.
                if (applyWal)
                {
                    if (appConfigContext.Database.GetDbConnection().State != System.Data.ConnectionState.Open)
                        appConfigContext.Database.OpenConnection();

                    WalAndSynchronousInterceptor.ApplyWALAndCleanup(appConfigContext.Database.GetDbConnection());
                }

                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.ConfigManagerSaved);
            }
            catch (Exception ex)
            {
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
                DBUtility.Rollback(transaction, DBUtility.RollbackType.ConfigManager);
                if (throwOnError) throw;
            }
            finally
            {
                transaction?.Dispose();
                this.isSaving = false;
            }
        }
    }

    /// <summary>
    /// Returns true when nothing needed writing or the write committed, and false when it failed.
    /// The condition groups as (onlyIfMissing &amp;&amp; previousValue.HasValue) || previousValue
    /// == enabled. With onlyIfMissing true and a stored false, a request for true returns at once.
    /// With no stored value, previousValue == enabled is false for either input, so the value is
    /// written.
    /// </summary>
    internal bool UpdateDeviceLevelSyncPreference(string accountKey, bool enabled, bool onlyIfMissing = false)
    {
        // Held for the whole update so the read, the in-memory change and the write cannot
        // interleave with another app-config save; isSaving is not set here.
        lock (this.saveLock)
        {
            var previousValue = this.General.GetDeviceLevelSyncPreference(accountKey);
            if (onlyIfMissing && previousValue.HasValue || previousValue == enabled)
                return true;

            try
            {
                using var appConfigContext = new AppConfigDBContext();
                using var transaction = appConfigContext.Database.BeginTransaction();

                this.General.SetDeviceLevelSyncPreference(accountKey, enabled);
                // Only the device-level sync preferences are written; no table is cleared first.
                this.General.SaveDeviceLevelSyncPreferences(appConfigContext);

                appConfigContext.SaveChanges();
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Puts back the in-memory value, including null when none existed, because the
                // uncommitted transaction leaves the database on the old value.
                this.General.SetDeviceLevelSyncPreference(accountKey, previousValue);
                ProgramCore.LogManager.Logging(Models.Notification.AppNotification.DBSavingConfigError, ex);
                return false;
            }
        }
    }
    #endregion
}
