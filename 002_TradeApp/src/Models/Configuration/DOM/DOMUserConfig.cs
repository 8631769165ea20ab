/*
 * Keeps one set of DOM display and trading settings per symbol in a static concurrent map keyed by
 * the symbol's hash code, and persists each set as a JSON row through EF Core. GetSettings is the
 * usual entry point: it returns the cached instance after reapplying exchange-level settings, or
 * it builds a new one, caches it and schedules a save. LoadGlobalFromDB fills the map from the
 * stored list of symbol hashes, passing each symbol's JSON through Deserialize, which upgrades
 * older JsonVersion documents one step at a time. AddOrUpdateSettings with needSave queues the
 * config in PENDING_CONFIGS on a background task and hands the write to domConfigSaver, which
 * calls SavePendingConfigs. SavePendingForRestartAsync pauses that executor and flushes what is
 * left, and ResumePendingSaves restarts it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Concurrent;
using System.Linq;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Product;
using static TradeApp.Core.ProgramCore;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem;
using static TradeApp.TradingSystem.TradingCore;
using TradeApp.TradingSystem;
using TradeApp.ViewModels;
using TradeApp.ViewModels.Docking.Documents;
using Braroro.Enums;

namespace TradeApp.Models.Configuration.DOM
{
    internal sealed partial class DOMUserConfig : ViewModelBase
    {
        #region Thread-safe dictionaries for individual symbols and ID

        /// <summary>
        /// Live settings for every symbol seen so far, keyed by the symbol's hash code, so each
        /// symbol shares one instance.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DOMUserConfig> SYMBOL_SETTINGS = new();
        /// <summary>
        /// Configs waiting to be written to the database. AddOrUpdate keeps one entry per owner ID,
        /// so several edits made before a write collapse into the latest config.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DOMUserConfig> PENDING_CONFIGS = new();
        /// <summary>
        /// Shared executor that runs SavePendingConfigs for every queued save. The restart flush
        /// pauses and resumes it.
        /// </summary>
        private static readonly DeferredExecutor domConfigSaver = new(500);
        #endregion

        #region Base settings

        /// <summary>
        /// Schema version of the stored JSON. Deserialize upgrades anything that is not 7.
        /// </summary>
        private int jsonVersion;
        private string ownerIdentifier;
        private TradingConfig tradingConfig;
        private GeneralConfig generalConfig;
        private DealsConfig dealsConfig;
        private ClustersConfig clustersByVolumeConfig;
        private ClustersConfig clustersByDeltaConfig;
        private ClustersConfig clustersByBidAskConfig;
        private List<Volume> volumes;
        private VolumesConfig volumesConfig;
        private DOMNotificationConfig notificationConfig;
        /// <summary>
        /// The private field carries the value in JSON under the name Frame, because the public
        /// Frame property is marked JsonIgnore.
        /// </summary>
        [JsonProperty("Frame")]
        private TimeFrame frame;
        private ClustersType mode;
        private DOMScalesViewMode scalesViewMode;
        private int scalePrice;
        private decimal scalePercent;
        private bool showBalances;
        #endregion

        #region Init and ValuesForTests

        /// <summary>
        /// Json.NET builds objects through this constructor and then overwrites members present in
        /// the JSON. A document without a JsonVersion member therefore keeps 7 and skips every
        /// upgrade step.
        /// </summary>
        [JsonConstructor]
        public DOMUserConfig()
        {
            // New configs start at the current version, so Deserialize leaves them alone.
            jsonVersion = 7;
            ownerIdentifier = string.Empty;
            tradingConfig = new();
            generalConfig = new();
            dealsConfig = new();
            // Each of these three instances carries its ClustersType. Their properties use
            // ObjectCreationHandling.Reuse, so Json.NET fills these objects in place and a loaded
            // config keeps the type set here.
            clustersByVolumeConfig = new(ClustersType.ByVolume);
            clustersByDeltaConfig = new(ClustersType.ByDelta);
            clustersByBidAskConfig = new(ClustersType.ByBidAsk);
            volumesConfig = new();
            notificationConfig = new();
            scalesViewMode = DOMScalesViewMode.Percent;
            scalePrice = 1;
        }

        /// <summary>
        /// Builds a fresh config for an owner and seeds its scale settings from the
        /// application-wide DOM defaults in ConfigManager. Cluster mode starts at ByVolume.
        /// </summary>
        public DOMUserConfig(string ownerIdentifier)
        {
            jsonVersion = 7;
            this.ownerIdentifier = string.Empty;
            tradingConfig = new();
            generalConfig = new();
            dealsConfig = new();
            clustersByVolumeConfig = new(ClustersType.ByVolume);
            clustersByDeltaConfig = new(ClustersType.ByDelta);
            clustersByBidAskConfig = new(ClustersType.ByBidAsk);
            volumesConfig = new();
            notificationConfig = new();
            scalesViewMode = DOMScalesViewMode.Percent;
            scalePrice = 1;

            // These go through the property setters, so ScalePrice is clamped to at least 1 and
            // change notifications are raised.
            OwnerIdentifier = ownerIdentifier;
            ScalePrice = ConfigManager.DOM.ScalePriceByDefault;
            ScalePercent = ConfigManager.DOM.ScalePercentByDefault;
            ScalesViewMode = ConfigManager.DOM.ScaleViewModeByDefault;

            Mode = ClustersType.ByVolume;
        }
        #endregion

        #region Base properties

        public int JsonVersion
        {
            get => jsonVersion;
            set => jsonVersion = value;
        }
        public string OwnerIdentifier
        {
            get => ownerIdentifier;
            set => ownerIdentifier = value;
        }
        public TradingConfig TradingConfig
        {
            get => tradingConfig;
            set => tradingConfig = value;
        }
        public GeneralConfig GeneralConfig
        {
            get => generalConfig;
            set => generalConfig = value;
        }
        public DealsConfig DealsConfig
        {
            get => dealsConfig;
            set => dealsConfig = value;
        }
        /// <summary>
        /// Cluster settings of "Volume" group of types (Volume, Depo, DepoPercent, Deposit, Trades)
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ClustersConfig ClustersByVolumeConfig
        {
            get => clustersByVolumeConfig;
            set => clustersByVolumeConfig = value;
        }

        /// <summary>
        /// Cluster settings by 'delta'
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ClustersConfig ClustersByDeltaConfig
        {
            get => clustersByDeltaConfig;
            set => clustersByDeltaConfig = value;
        }

        /// <summary>
        /// Cluster settings by 'bid/ask'
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ClustersConfig ClustersByBidAskConfig
        {
            get => clustersByBidAskConfig;
            set => clustersByBidAskConfig = value;
        }

        /// <summary>
        /// Older list form of the volumes. Deserialize reads it during the version-4 upgrade, and
        /// AddOrUpdateSettings rebuilds it from the USDT volumes before each save.
        /// </summary>
        [Obsolete]
        public List<Volume> Volumes
        {
            get => volumes;
            set => volumes = value;
        }
        public VolumesConfig VolumesConfig
        {
            get => volumesConfig;
            set => volumesConfig = value;
        }
        public DOMNotificationConfig NotificationConfig
        {
            get => notificationConfig;
            set => notificationConfig = value;
        }
        public DOMScalesViewMode ScalesViewMode
        {
            get => scalesViewMode;
            set => scalesViewMode = value;
        }
        /// <summary>
        /// Never below 1. For example, setting 0 or -5 stores 1, and setting the value already held
        /// raises no notification.
        /// </summary>
        public int ScalePrice
        {
            get
            {
                // The getter also repairs the field, so readers never see a value under 1.
                if (scalePrice < 1) { scalePrice = 1; }
                return scalePrice;
            }
            set
            {
                var validValue = Math.Max(1, value);
                if (validValue == scalePrice) { return; }
                scalePrice = validValue;
                this.RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Unlike ScalePrice, this value is not clamped; any decimal is stored.
        /// </summary>
        public decimal ScalePercent
        {
            get => scalePercent;
            set
            {
                if (value == scalePercent) { return; }
                scalePercent = value;
                this.RaisePropertyChanged();
            }
        }

        [Obsolete]
        [JsonIgnore]
        public TimeFrame Frame
        {
            get => frame;
            set
            {
                if (frame == value) { return; }
                frame = value;
                this.RaisePropertyChanged();
            }
        }
        public ClustersType Mode
        {
            get => mode;
            set => this.RaiseAndSetIfChanged(ref mode, value);
        }
        public bool ShowBalances
        {
            get => showBalances;
            set => this.RaiseAndSetIfChanged(ref showBalances, value);
        }
        #endregion

        #region Save & Load
        /// <summary>
        /// Stages this config's JSON in the given context by replacing any row with the same key.
        /// Nothing is written until the caller saves the context.
        /// </summary>
        public void SaveToDB(Microsoft.EntityFrameworkCore.DbContext context)
        {
            // For an owner of "12345" the key is "DOMUserConfig.12345.json", the same form
            // GetSettingsID builds for LoadFromDB.
            var id = GetParameterKey(OwnerIdentifier, "json");
            var settingsJson = JsonConvert.SerializeObject(this);

            // The existing row is removed before the new one is added, so the context never tracks
            // two entities with the same key.
            var existing = context.Find<DBDomSettingItem>(id);
            if (existing != null)
                context.Remove(existing);

            context.Add(new DBDomSettingItem(id, settingsJson));
        }

        /// <summary>
        /// Recomputes derived values from the symbol's tick and step precision. GeneralConfig and
        /// NotificationConfig take the step count first, while the cluster configs take the tick
        /// count first.
        /// </summary>
        public void UpdateLongValue(Symbol symbol)
        {
            var tickSizeCount = symbol.TickSizeCount;
            var stepSizeCount = symbol.StepSizeCount;
            GeneralConfig.UpdateLongValue(stepSizeCount, tickSizeCount);
            NotificationConfig.UpdateLongValue(stepSizeCount, tickSizeCount);
            DealsConfig.UpdateLongValue(symbol);
            ClustersByVolumeConfig.UpdateLongValue(tickSizeCount, stepSizeCount);
            ClustersByDeltaConfig.UpdateLongValue(tickSizeCount, stepSizeCount);
            ClustersByBidAskConfig.UpdateLongValue(tickSizeCount, stepSizeCount);
        }

        /// <summary>
        /// Stores only the list of symbol hashes in the map. The JSON of each symbol is written
        /// elsewhere through SaveToDB.
        /// </summary>
        internal static void SaveGlobalToDB(LayoutDBContext context)
        {
            LogManager.Logging(AppNotification.DOMGlobalSettingsSaving);

            // ExecuteDelete runs against the database at once, while the AddRange rows wait for
            // the caller's SaveChanges.
            context.DOMSymbolsSettings.ExecuteDelete();
            context.DOMSymbolsSettings.AddRange(SYMBOL_SETTINGS.Keys.Select((x) => new DBSymbolHash(x)));

            LogManager.Logging(AppNotification.DOMGlobalSettingsSaved);
        }

        /// <summary>
        /// Rebuilds the map from the stored symbol hashes, looking up each hash's JSON by the key
        /// from GetSettingsID.
        /// </summary>
        internal static void LoadGlobalFromDB(LayoutDBContext context)
        {
            var symbols = context.DOMSymbolsSettings.ToList();
            // The lookup uses ordinal ID comparison, and duplicate IDs make ToDictionary throw.
            var settingsMap = context.DomConfig.ToDictionary(
                (x) => x.ID,
                (x) => x.Data,
                StringComparer.Ordinal);

            foreach (var symbol in symbols)
            {
                // A hash with no stored JSON is given an empty string, which Deserialize turns
                // into a fresh default config for that hash.
                var domUserConfig = Deserialize(
                    settingsMap.GetValueOrDefault(GetSettingsID(symbol.Hash)) ?? string.Empty,
                    symbol.Hash);
                // TryAdd keeps an entry that is already in the map rather than replacing it.
                SYMBOL_SETTINGS.TryAdd(symbol.Hash, domUserConfig);
            }
        }

        /// <summary>
        /// Returns the shared config for a symbol, creating, caching and saving it on first
        /// request.
        /// </summary>
        internal static DOMUserConfig GetSettings(Symbol? symbol, DomViewModel? domViewModel = null)
        {
            int symbolHashCode = symbol?.GetHashCode() ?? -1;
            // A null symbol maps to -1 and gets a throwaway config owned by "-1" that is never
            // cached. A symbol whose hash code is -1 takes the same path.
            if (symbolHashCode == -1) { return new(symbolHashCode.ToString()); }

            if (SYMBOL_SETTINGS.TryGetValue(symbolHashCode, out var existingSettings))
            {
                if (symbol is not null)
                {
                    // The trading flags are derived before the global settings are reapplied, so
                    // they compare the stored values with the exchange values.
                    existingSettings.ApplyUndefinedTradingConfigFlags(symbol);
                    // Cached configs skip the global volumes so that volumes chosen in this DOM
                    // survive.
                    existingSettings.ApplyLocalGlobalSettingsInternal(symbol, domViewModel, true);
                }
                return existingSettings;
            }

            var domUserConfig = new DOMUserConfig(symbolHashCode.ToString());
            if (symbol is not null)
            {
                domUserConfig.ApplyLocalGlobalSettingsInternal(symbol, domViewModel);
                // For BinanceAlpha symbols the scale switches to price mode with a price step of
                // 100000, overriding the defaults set by the constructor.
                if (symbol.Exchange == ExchangeType.BinanceAlpha)
                {
                    domUserConfig.ScalePrice = 100000;
                    domUserConfig.ScalesViewMode = DOMScalesViewMode.Price;
                }
            }

            AddOrUpdateSettings(symbolHashCode, domUserConfig, true);

            return domUserConfig;
        }

        /// <summary>
        /// Lets each config that refers to a removed sound remap it, then saves every config that
        /// reports a change. A blank name does nothing.
        /// </summary>
        internal static void RemapDeletedSound(string deletedSoundName)
        {
            if (string.IsNullOrWhiteSpace(deletedSoundName)) { return; }

            foreach (var (key, config) in SYMBOL_SETTINGS)
            {
                if (config.NotificationConfig.RemapDeletedSound(deletedSoundName))
                {
                    AddOrUpdateSettings(key, config, true);
                }
            }

            // Configs still waiting to be written are checked as well. Saving them also places
            // them back in SYMBOL_SETTINGS.
            foreach (var (key, config) in PENDING_CONFIGS)
            {
                if (config.NotificationConfig.RemapDeletedSound(deletedSoundName))
                {
                    AddOrUpdateSettings(key, config, true);
                }
            }
        }

        /// <summary>
        /// Replaces the map entry for the owner unconditionally.
        /// </summary>
        internal static void AddOrUpdateSettings(int ownerID, DOMUserConfig config, bool needSave = false)
        {
            SYMBOL_SETTINGS.AddOrUpdate(ownerID, config, (k, v) => config);
            // Without needSave only the map changes. With it, the obsolete Volumes list is rebuilt
            // first: five USDT values become five items, and the active one is the item at
            // ActiveVolumeIndex minus 1, so index 3 marks the third item. Otherwise the list is
            // five items valued 0, 100, 200, 300 and 400, with only the first flagged.
            if (!needSave) { return; }

            // Сохранение в БД
            config.Volumes = config.VolumesConfig?.Volumes.ContainsKey(LocalVolumeModeType.USDT) == true
                && config.VolumesConfig.Volumes[LocalVolumeModeType.USDT].Length == 5
                    ? [.. config.VolumesConfig.Volumes[LocalVolumeModeType.USDT].Select(
                        (item, index) => new Volume(index, true, item, config.VolumesConfig.ActiveVolumeIndex == index + 1))]
                    : [.. Enumerable.Range(0, 5).Select((index) => new Volume(index, true, index * 100, index == 0))];

            // Run on background thread to not block anything 
            _ = Task.Run(() => EnqueuePendingSave(ownerID));
        }

        /// <summary>
        /// Reads one owner's JSON row. A missing row yields an empty string, which Deserialize
        /// turns into a default config.
        /// </summary>
        internal static DOMUserConfig LoadFromDB(
            LayoutDBContext context,
            int ownerID)
        {
            var id = GetSettingsID(ownerID);

            var item = context.Find<DBDomSettingItem>(id);
            var savedSettingsJson = item?.Data ?? string.Empty;

            return Deserialize(savedSettingsJson, ownerID);
        }

        /// <summary>
        /// For example, owner 42 gives "DOMUserConfig.42.json".
        /// </summary>
        internal static string GetSettingsID(int ownerID)
        {
            return $"{nameof(DOMUserConfig)}.{ownerID}.json";
        }

        /// <summary>
        /// Parses stored JSON and upgrades it in place. When parsing yields null or throws, the
        /// error is logged and a fresh config for ownerID is returned instead.
        /// </summary>
        internal static DOMUserConfig Deserialize(string settingsJson, int ownerID)
        {
            DOMUserConfig? domUserConfig = null;
            try
            {
                domUserConfig = JsonConvert.DeserializeObject<DOMUserConfig>(settingsJson);
                // The steps are cumulative: a version-3 document runs the version-4, version-5 and
                // version-7 steps in that order.
                if (domUserConfig is not null && domUserConfig.JsonVersion != 7)
                {
                    // Before version 2, the dollar display options come from the application-wide
                    // defaults.
                    if (domUserConfig.JsonVersion < 2)
                    {
                        domUserConfig.GeneralConfig.VolumeInDollars = ConfigManager.DOM.VolumeInDollars;
                        domUserConfig.GeneralConfig.OrdersInDollars = ConfigManager.DOM.OrdersInDollars;
                    }

                    if (domUserConfig.JsonVersion < 3)
                    {
                        // A scale price still at 1 is treated as never set and receives all three
                        // scale defaults. Any other value keeps that price and switches to price
                        // mode.
                        if (domUserConfig.ScalePrice == 1)
                        {
                            domUserConfig.ScalePrice = ConfigManager.DOM.ScalePriceByDefault;
                            domUserConfig.ScalePercent = ConfigManager.DOM.ScalePercentByDefault;
                            domUserConfig.ScalesViewMode = ConfigManager.DOM.ScaleViewModeByDefault;
                        }
                        else { domUserConfig.ScalesViewMode = DOMScalesViewMode.Price; }
                    }

                    if (domUserConfig.JsonVersion < 4)
                    {
                        var oldVolumes = domUserConfig.Volumes;
                        // Exactly five old volumes are split into Lot and USDT arrays, with 0 in
                        // the slots of the other kind. The mode is Lot only when no item is in
                        // USD, and the other modes get their defaults.
                        if (oldVolumes is not null && oldVolumes.Count == 5)
                        {
                            domUserConfig.VolumesConfig = new()
                            {
                                VolumeModeType = oldVolumes.TrueForAll((v) => !v.IsUSD) ? LocalVolumeModeType.Lot : LocalVolumeModeType.USDT,
                                Volumes = new()
                                {
                                    { LocalVolumeModeType.PercentFromPurchasingPower, VolumesConfig.GetDefaultVolumes(LocalVolumeModeType.PercentFromPurchasingPower) },
                                    { LocalVolumeModeType.Leverage, VolumesConfig.GetDefaultVolumes(LocalVolumeModeType.Leverage) },
                                    { LocalVolumeModeType.Lot, [.. domUserConfig.Volumes.Select((v) => v.IsUSD ? 0 : v.Value!.Value)] },
                                    { LocalVolumeModeType.USDT, [.. domUserConfig.Volumes.Select((v) => v.IsUSD ? v.Value!.Value : 0)] },
                                },
                                NeedLoadGlobal = false
                            };
                        }
                        else
                        {
                            // Otherwise defaults are used, and NeedLoadGlobal asks for the global
                            // volumes to be applied later.
                            VolumesConfig volumesConfig = new();
                            volumesConfig.InitDefault();
                            domUserConfig.VolumesConfig = volumesConfig;
                            domUserConfig.VolumesConfig.NeedLoadGlobal = true;
                        }
                    }
                    // Before version 5, notification settings are replaced with defaults.
                    if (domUserConfig.JsonVersion < 5)
                    {
                        DOMNotificationConfig notificationConfig = new();
                        notificationConfig.InitDefault();
                        domUserConfig.NotificationConfig = notificationConfig;
                    }
                    // Before version 7, the auto take and stop modes are converted.
                    if (domUserConfig.JsonVersion < 7)
                    {
                        domUserConfig.TradingConfig.MigrateAutoTakeStopModes();
                    }

                    // Stamped 6 after the steps so a loaded config is not upgraded again; the
                    // trading flags step in ApplyUndefinedTradingConfigFlags then stamps 7.
                    domUserConfig.JsonVersion = domUserConfig.JsonVersion < 7 ? 6 : 7;
                }
            }
            catch (Exception ex)
            {
                LogManager.Logging(AppNotification.DBLoadingLayoutError, ex);
            }

            // A null result from parsing, such as for an empty string, also falls back to a new
            // config.
            return domUserConfig ?? new(ownerID.ToString());
        }
        #endregion

        #region Запись в базу данных

        /// <summary>
        /// Stops the deferred saver and waits for it, then writes every pending config in full
        /// mode.
        /// </summary>
        internal static async System.Threading.Tasks.Task SavePendingForRestartAsync()
        {
            await domConfigSaver.PauseAndWaitAsync().ConfigureAwait(false);
            SavePendingConfigs(true);
        }

        /// <summary>
        /// Lets the deferred saver run again after SavePendingForRestartAsync.
        /// </summary>
        internal static void ResumePendingSaves()
        {
            domConfigSaver.Resume();
        }

        /// <summary>
        /// Snapshots the pending configs and empties the queue. The caller owns the returned items.
        /// </summary>
        internal static KeyValuePair<int, DOMUserConfig>[] TakePendingConfigs()
        {
            var items = PENDING_CONFIGS.ToArray();
            PENDING_CONFIGS.Clear();
            return items;
        }

        /// <summary>
        /// Queues whatever config the map holds for this owner when the task runs, so a newer
        /// config registered in the meantime is the one written.
        /// </summary>
        private static void EnqueuePendingSave(int ownerID)
        {
            var config = SYMBOL_SETTINGS[ownerID];
            PENDING_CONFIGS.AddOrUpdate(ownerID, config, (a, b) => config);
            // The executor's job reads the whole queue, so several owners queued together are
            // written in one call.
            domConfigSaver.Execute(() => SavePendingConfigs(ProductContext.Current.IsCrypto));
        }

        /// <summary>
        /// Writes the queued configs through DockingManager. In full mode an empty queue skips the
        /// call, while the non-full path still calls it with an empty array.
        /// </summary>
        private static void SavePendingConfigs(bool full)
        {
            var list = TakePendingConfigs();
            if (full && list.Length == 0) { return; }

            try
            {
                DockingManager.SaveDomConfigToDB([.. list.Select((x) => x.Value)], full);
            }
            catch
            {
                // In full mode failed items go back into the queue. TryAdd lets any newer entry
                // added meanwhile win, and the error is rethrown either way.
                if (full)
                {
                    foreach (var (key, value) in list)
                    {
                        _ = PENDING_CONFIGS.TryAdd(key, value);
                    }
                }
                throw;
            }
        }
        #endregion

        #region Other

        /// <summary>
        /// Any mode other than ByVolume or ByBidAsk selects the delta settings.
        /// </summary>
        internal ClustersConfig GetConfigByMode()
        {
            var config = Mode switch
            {
                ClustersType.ByVolume => ClustersByVolumeConfig,
                ClustersType.ByBidAsk => ClustersByBidAskConfig,
                _ => ClustersByDeltaConfig,
            };
            return config;
        }

        /// <summary>
        /// Builds an independent copy for another owner: each sub-config is cloned, so edits do not
        /// leak between copies. The obsolete Volumes and Frame values are not copied.
        /// </summary>
        internal DOMUserConfig Clone(string ownerIdentifier)
        {
            return new(ownerIdentifier)
            {
                JsonVersion = JsonVersion,
                ScalePrice = ScalePrice,
                ScalePercent = ScalePercent,
                ScalesViewMode = ScalesViewMode,
                Mode = Mode,
                ShowBalances = ShowBalances,

                TradingConfig = TradingConfig.Clone(),
                GeneralConfig = GeneralConfig.Clone(),
                DealsConfig = DealsConfig.Clone(),
                ClustersByBidAskConfig = ClustersByBidAskConfig.Clone(),
                ClustersByDeltaConfig = ClustersByDeltaConfig.Clone(),
                ClustersByVolumeConfig = ClustersByVolumeConfig.Clone(),
                VolumesConfig = VolumesConfig.Clone(),
                NotificationConfig = NotificationConfig.Clone()
            };
        }

        internal void UpdateLotsAndUSDValues(Symbol symbol)
        {
            // Nothing is recalculated until the order book has a nonzero best ask.
            if (symbol.OrderBook.BestAsk == 0) { return; }
            GeneralConfig.UpdateLotsAndUSDValues(symbol);
            DealsConfig.UpdateLotsAndUSDValues(symbol);
            ClustersByBidAskConfig.UpdateLotsAndUSDValues(symbol);
            ClustersByDeltaConfig.UpdateLotsAndUSDValues(symbol);
            ClustersByVolumeConfig.UpdateLotsAndUSDValues(symbol);
        }

        /// <summary>
        /// Applies the exchange's notification settings, creating the notification config first if
        /// it is null.
        /// </summary>
        internal void ApplyNotificationGlobalSettings(Symbol symbol)
        {
            var globalNotificationConfig = TradingCore.ExchangeStorage.GetNotificationConfig(symbol.Exchange);
            NotificationConfig ??= new();
            NotificationConfig.ApplyGlobalSettings(globalNotificationConfig);
        }

        /// <summary>
        /// True when any sub-config reports a local change. The check stops at the first true, and
        /// VolumesConfig is not consulted.
        /// </summary>
        internal bool IsLocalChanged()
        {
            return GeneralConfig.IsLocalChanged() ||
                ClustersByBidAskConfig.IsLocalChanged() ||
                ClustersByDeltaConfig.IsLocalChanged() ||
                ClustersByVolumeConfig.IsLocalChanged() ||
                DealsConfig.IsLocalChanged() ||
                TradingConfig.IsLocalChanged() ||
                NotificationConfig.IsLocalChanged();
        }

        /// <summary>
        /// Pushes exchange-level settings into each sub-config, choosing spot or futures variants
        /// by symbol type. It then recalculates the lot and dollar values.
        /// </summary>
        private void ApplyLocalGlobalSettingsInternal(Symbol symbol, DomViewModel? domViewModel, bool ignoreVolumes = false)
        {
            var exchangeBaseSettings = TradingCore.ExchangeStorage.GetDOMConfig(symbol.Exchange);
            var exchangeDomSettings = exchangeBaseSettings.GetSymbolTypeSettings(symbol);

            GeneralConfig.ApplyGlobalSettings(exchangeBaseSettings, exchangeDomSettings);
            DealsConfig.ApplyGlobalSettings(exchangeBaseSettings, exchangeDomSettings);
            ClustersByBidAskConfig.ApplyGlobalSettings(exchangeBaseSettings, exchangeDomSettings);
            ClustersByDeltaConfig.ApplyGlobalSettings(exchangeBaseSettings, exchangeDomSettings);
            ClustersByVolumeConfig.ApplyGlobalSettings(exchangeBaseSettings, exchangeDomSettings);

            // Volumes are skipped for cached configs. Otherwise the global spot or futures volumes
            // are applied and their timestamp is recorded.
            if (!ignoreVolumes)
            {
                VolumesConfig ??= new();
                var globalVolumes = TradingCore.ExchangeStorage.GetGlobalVolumes(symbol.Exchange);
                var globalSettings = symbol.Type == SymbolType.Spot ?
                    globalVolumes.SpotSettings : globalVolumes.FuturesSettings;
                VolumesConfig.ApplyGlobalSettings(globalSettings, domViewModel);
                VolumesConfig.LastChangedTimestamp = globalVolumes.LastAppliedTimestamp;
            }

            var tradingExchangeConfig = TradingCore.ExchangeStorage.GetTradingConfig(symbol.Exchange);
            var tradingSettings = symbol.Type == SymbolType.Spot ?
                tradingExchangeConfig.SpotSettings : tradingExchangeConfig.FuturesSettings;
            TradingConfig.ApplyGlobalSettings(tradingSettings);
            ApplyNotificationGlobalSettings(symbol);

            UpdateLotsAndUSDValues(symbol);
        }

        /// <summary>
        /// Runs once per config below version 7. Each trading setting counts as set locally when
        /// its mode or value differs from the exchange's. For example, a stored AutoStop of 1.5
        /// against an exchange AutoStop of 2 sets AutoStopIsSetLocally.
        /// </summary>
        private void ApplyUndefinedTradingConfigFlags(Symbol symbol)
        {
            if (JsonVersion >= 7) { return; }

            var tradingExchangeConfig = TradingCore.ExchangeStorage.GetTradingConfig(symbol.Exchange);
            var tradingSettings = symbol.Type == SymbolType.Spot
                ? tradingExchangeConfig.SpotSettings
                : tradingExchangeConfig.FuturesSettings;

            TradingConfig.AutoStopIsSetLocally =
                TradingConfig.AutoStopMode != tradingSettings.AutoStopMode ||
                TradingConfig.AutoStop != tradingSettings.AutoStop;

            TradingConfig.AutoTakeIsSetLocally =
                TradingConfig.AutoTakeMode != tradingSettings.AutoTakeMode ||
                TradingConfig.AutoTake != tradingSettings.AutoTake;

            TradingConfig.TriggerOrderSlippageIsSetLocally =
                TradingConfig.TriggerOrderSlippageMode != tradingSettings.TriggerSlippageMode ||
                TradingConfig.TriggerOrderSlippage != tradingSettings.TriggerSlippage;

            TradingConfig.StopOrderSlippageIsSetLocally =
                TradingConfig.StopOrderSlippageMode != tradingSettings.StopSlippageMode ||
                TradingConfig.StopOrderSlippage != tradingSettings.StopSlippage;

            // Stamping 7 stops later GetSettings calls from recomputing the flags.
            JsonVersion = 7;
        }

        /// <summary>
        /// Only the first two keys are used, and fewer than two throws. For example, ("7", "json")
        /// gives "DOMUserConfig.7.json".
        /// </summary>
        private string GetParameterKey(params object[] keys)
        {
            return $"{nameof(DOMUserConfig)}.{keys[0]}.{keys[1]}";
        }

        #endregion
    }
}
