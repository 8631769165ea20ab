/*
 * Keeps the price levels of one symbol in an observable list and keeps that list in step with a
 * local database table, the cloud level config and the symbol's trade subscription. Add, Remove,
 * Clear, ChangeTypeAsync and ChangePrice edit the list. A collection handler and per-level event
 * handlers then stamp timestamps, request saves and send CREATE, UPDATE or DELETE to the cloud
 * config, unless loading or _skipDatabase says otherwise. ApplyNewTickAsync checks each tick
 * against a cached copy of the list and fires alerts, while ApplyCloudLevel merges levels arriving
 * from the cloud. A trade subscription is held only while some alert level can still fire, and
 * static defaults for new levels are saved to and loaded from a layout settings table.
 */
using Avalonia.Collections;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeApp.Core;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Core.Interfaces;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.BraroroLK.CloudConfig;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.TradingSystem.Trading;
using TradeApp.TradingSystem.Braroro;
using Braroro.Enums;
using DashStyle = TradeApp.Core.Enums.DashStyle;

#pragma warning disable IDE0063

namespace TradeApp.Models.TradingSystem.PriceLevels;

/// <summary>
/// Reads and list edits take _snapshotLock; Add, both Remove overloads and Clear raise their events
/// and bus messages only after releasing it.
/// </summary>
internal sealed class PriceLevelsStorage : IEnumerable<PriceLevel>, IDBData, IDisposable, IBusSender
{
    /// <summary>
    /// Alpha byte given to the default colors of new levels; 100 out of 255 makes them partly
    /// see-through.
    /// </summary>
    internal const int NewLevelTransparency = 100;
    internal const PriceLevelType DefaultSignalType = PriceLevelType.Signal;

    /// <summary>
    /// Backing fields for the default colors; their setters also recompute the translucent variants
    /// below.
    /// </summary>
    private static Color _defaultSimpleColor;
    private static Color _defaultSignalColor;

    /// <summary>
    /// Key of this symbol's rows in the level table, taken from the symbol's hash code; SaveToDB
    /// and LoadFromDB select rows by it, so rows are found again only when the symbol hashes the
    /// same as when they were written.
    /// </summary>
    private readonly int _ownerId;
    private readonly Symbol _symbol;
    /// <summary>
    /// The live list. Every insert or removal raises CollectionChanged, which marks the snapshot
    /// stale, hooks or unhooks level events and drives saving and cloud sync.
    /// </summary>
    private readonly AvaloniaList<PriceLevel> _priceLevelsStorage = [];
    /// <summary>
    /// Guards reads and edits of the list and the rebuild of the cached snapshot.
    /// </summary>
    private readonly Lock _snapshotLock = new();
    /// <summary>
    /// IDs of levels stored with a PriceLong of zero or less. Such a level is not sent to the cloud
    /// when added; it goes out as CREATE on its first qualifying property change or is promoted by
    /// ChangePrice, and removing it while pending sends no DELETE.
    /// </summary>
    private readonly HashSet<Guid> _pendingCreationIds = [];
    /// <summary>
    /// Copy of the list in storage order, rebuilt lazily by GetLevelsSnapshot; readers get the same
    /// array until the list changes.
    /// </summary>
    private volatile PriceLevel[] _orderedLevelsSnapshot = [];
    /// <summary>
    /// Set by the collection handler on every change; volatile so GetLevelsSnapshot can test it
    /// before taking the lock.
    /// </summary>
    private volatile bool _isSnapshotDirty = true;
    /// <summary>
    /// Price of the previous tick; zero means there is no reference price yet.
    /// </summary>
    private long _lastTickPrice;
    /// <summary>
    /// True while a trade subscription requested by Subscribe is held, so repeated calls send only
    /// one request.
    /// </summary>
    private bool _isSubscribedToTrades;
    // Set while a change that the symbol mirrors from its chart drawings is applied: the
    // collection handler then neither saves it nor sends it to the cloud.
    private bool _skipDatabase;

    /// <summary>
    /// Default colors come from the theme; assigning them through the properties also fills the
    /// translucent variants.
    /// </summary>
    static PriceLevelsStorage()
    {
        DefaultSimpleColor = ColorsUtility.GetColor("primary");
        DefaultSignalColor = ColorsUtility.GetColor("level_signal_default");
    }

    /// <summary>
    /// The collection handler is attached before any level is added, so every level later stored
    /// gets its property and price handlers.
    /// </summary>
    public PriceLevelsStorage(Symbol symbol)
    {
        _symbol = symbol;
        _ownerId = _symbol.GetHashCode();
        _priceLevelsStorage.CollectionChanged += PriceLevelStorageChanged_Handler;
    }

    public event EventHandler<PriceLevelEventArgs>? OnLevelAdded;
    public event EventHandler<PriceLevelsEventArgs>? OnLevelsRemoved;
    public event EventHandler<PriceLevelsChangedEventArgs>? OnLevelChanged;

    internal static Color DefaultSimpleColor
    {
        get => _defaultSimpleColor;
        set
        {
            // Reassigning the same color leaves the translucent variant as it is.
            if (_defaultSimpleColor == value)
                return;

            _defaultSimpleColor = value;
            // Same RGB with alpha NewLevelTransparency: an opaque red (255, 255, 0, 0) becomes
            // (100, 255, 0, 0).
            DefaultSimpleColorWithTransparency = new(NewLevelTransparency, _defaultSimpleColor.R, _defaultSimpleColor.G, _defaultSimpleColor.B);
        }
    }

    internal static Color DefaultSignalColor
    {
        get => _defaultSignalColor;
        set
        {
            if (_defaultSignalColor == value)
                return;

            _defaultSignalColor = value;
            // As for the simple color, only the alpha changes.
            DefaultSignalColorWithTransparency = new(NewLevelTransparency, _defaultSignalColor.R, _defaultSignalColor.G, _defaultSignalColor.B);
        }
    }

    internal static Color DefaultSimpleColorWithTransparency { get; private set; }
    internal static Color DefaultSignalColorWithTransparency { get; private set; }

    /// <summary>
    /// Defaults applied to newly created levels; LoadFromDB(LayoutDBContext) restores them and
    /// SaveToDB(LayoutDBContext) writes them.
    /// </summary>
    internal static int DefaultThick { get; set; } = 1;
    internal static DashStyle DefaultDashStyle { get; set; } = DashStyle.Solid;
    internal static DashStyle DefaultSignalDashStyle { get; set; } = DashStyle.Dash;
    internal static bool DefaultIsRepeatable { get; set; }
    /// <summary>
    /// Set true when a level is switched to a server alert, and false on a switch to Signal or when
    /// a push quota is met; AddNewLevelAsync reads it to decide whether a new signal level asks for
    /// push.
    /// </summary>
    internal static bool DefaultHasPush { get; set; }

    /// <summary>
    /// False until LoadFromDB finishes. While false, list changes are neither saved nor sent to the
    /// cloud, removals bypass the cloud config, and new levels are not tracked for creation.
    /// </summary>
    internal bool IsLoaded { get; set; }
    internal bool IsAnimated { get; set; }

    /// <summary>
    /// Lookups return null when nothing matches, despite the non-null return type; the first match
    /// in storage order wins.
    /// </summary>
    public PriceLevel this[decimal price]
    {
        get
        {
            lock (_snapshotLock)
                return _priceLevelsStorage.FirstOrDefault(x => x.Price == price)!;
        }
    }
    public PriceLevel this[long priceLong]
    {
        get
        {
            lock (_snapshotLock)
                return _priceLevelsStorage.FirstOrDefault(x => x.PriceLong == priceLong)!;
        }
    }
    /// <summary>
    /// Returns a new list of the levels of one kind, highest PriceLong first; asking for Signal
    /// also returns ServerAlert levels. Example: PriceLong 300, 100, 200 come back as 300, 200,
    /// 100.
    /// </summary>
    public AvaloniaList<IPriceLevel> this[PriceLevelType type]
    {
        get
        {
            using var scope = _snapshotLock.EnterScope();

            var priceLevels = new AvaloniaList<IPriceLevel>(_priceLevelsStorage.Count);

            foreach (var level in _priceLevelsStorage)
            {
                if (level is null)
                    continue;

                if (MatchesType(level, type))
                    priceLevels.Add(level);
            }

            return new(priceLevels.OrderByDescending(x => x.PriceLong));
        }
    }
    /// <summary>
    /// Used throughout to test whether an instance is still the stored one, by comparing the result
    /// with the reference held.
    /// </summary>
    public PriceLevel this[Guid id]
    {
        get
        {
            lock (_snapshotLock)
                return _priceLevelsStorage.FirstOrDefault(level => level.ID == id)!;
        }
    }

    /// <summary>
    /// Cloud registration needs the local load done, cloud sync switched on in settings and the
    /// cloud config not in the middle of loading.
    /// </summary>
    private bool ShouldRegisterCloudSync => IsLoaded
                                         && ProgramCore.ConfigManager.General.UseCloudSync
                                         && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading;
    /// <summary>
    /// A level is active when it is a Signal or ServerAlert with a positive PriceLong that can
    /// still fire: repeatable, or not yet activated. A one-shot signal that already fired is not
    /// active; a repeatable one that fired still is.
    /// </summary>
    private bool HasActiveLevels()
    {
        lock (_snapshotLock)
            return _priceLevelsStorage.Any(x => x is not null && x.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert && x.PriceLong > 0 && (x.IsRepeatable || !x.IsActivated));
    }

    /// <summary>
    /// Enumerates a copy taken under the lock, so callers may iterate while the list changes, or
    /// edit it during the loop.
    /// </summary>
    public IEnumerator<PriceLevel> GetEnumerator()
    {
        using var scope = _snapshotLock.EnterScope();
        return _priceLevelsStorage.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Adds a level or merges it into a stored level with the same ID. isLoading marks restores and
    /// snapshots, limitsValidated skips the server-alert detour, notifyDatabase false keeps the
    /// collection handler from saving or syncing, and broadcast false suppresses the added event
    /// and bus message.
    /// </summary>
    public void Add(PriceLevel newLevel, bool isLoading = false, bool limitsValidated = false, bool notifyDatabase = true, bool broadcast = true)
    {
        if (newLevel is null)
            return;

        // The symbol's tick size is applied before the level is compared or stored.
        newLevel.UpdateTickSize(_symbol.TickSizeCount);
        // A new ServerAlert with a price that is not being loaded goes through AddNewLevelAsync,
        // which stores it as a Signal, then asks the cloud for push; that path calls back here
        // with limitsValidated true.
        if (!isLoading && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading && !limitsValidated && newLevel.Type == PriceLevelType.ServerAlert && newLevel.Price > 0)
        {
            _ = AddNewLevelAsync(newLevel);
            return;
        }

        try
        {
            lock (_snapshotLock)
            {
                // Same ID already stored: the incoming copy replaces the stored state only when
                // its timestamp is not older, and no add event is raised either way.
                foreach (var level in _priceLevelsStorage)
                {
                    if (level is null || level.ID != newLevel.ID)
                        continue;

                    if (level.Timestamp <= newLevel.Timestamp)
                        level.Map(newLevel);

                    return;
                }

                // The collection handler reads this flag and runs synchronously inside the Add
                // call; the finally resets it even if a handler throws.
                _skipDatabase = !notifyDatabase;
                try { _priceLevelsStorage.Add(newLevel); }
                finally { _skipDatabase = false; }
            }

            // During loads the caller subscribes after the whole batch, so it is skipped here.
            if (!isLoading && (newLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert))
                Subscribe();

            if (!broadcast)
                return;

            OnLevelAdded?.Invoke(this, new(_symbol, newLevel));
            ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Add, _symbol, newLevel) { IsLoading = isLoading });
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
    }

    /// <summary>
    /// Removes the stored instances matching the given IDs. needUnsubscribe is taken before removal
    /// so the trade subscription is dropped only when this call takes away the last active level,
    /// or when the list ends up empty. Failures are logged, not rethrown.
    /// </summary>
    public void Remove(IEnumerable<PriceLevel> levelsToRemove, bool isShadowRemove = false, bool notifyDatabase = true)
    {
        try
        {
            var listOfLevels = new List<PriceLevel>();
            var needUnsubscribe = HasActiveLevels();
            // Before the local load finishes no cloud config is used: the removal is plain and
            // nothing is sent.
            BraroroCloudConfig? cloudConfig = IsLoaded ? TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig : null;

            lock (_snapshotLock)
            {
                foreach (var levelToRemove in levelsToRemove)
                {
                    if (levelToRemove is null)
                        continue;

                    // Matching is by ID, so a copy of a level removes the stored instance; each
                    // given level removes at most one.
                    foreach (var level in _priceLevelsStorage)
                    {
                        if (level.ID == levelToRemove.ID)
                        {
                            listOfLevels.Add(level);
                            break;
                        }
                    }
                }

                if (listOfLevels.Count > 0)
                {
                    List<IPriceLevel>? cloudUpdates = null;
                    // Levels still pending creation were never sent to the cloud, so they get no
                    // DELETE; the others get a fresh local timestamp before being sent.
                    if (cloudConfig is not null && !cloudConfig.IsLoading && notifyDatabase)
                    {
                        cloudUpdates = new(listOfLevels.Count);
                        foreach (var level in listOfLevels)
                        {
                            if (!_pendingCreationIds.Contains(level.ID))
                            {
                                level.Timestamp = DateTime.Now;
                                cloudUpdates.Add(level);
                            }
                        }
                    }

                    _skipDatabase = !notifyDatabase;
                    try
                    {
                        // After loading, the removal runs inside ApplyLocalLevelChange of the
                        // cloud config.
                        if (cloudConfig is null)
                            _priceLevelsStorage.RemoveAll(listOfLevels);
                        else
                            cloudConfig.ApplyLocalLevelChange(() => _priceLevelsStorage.RemoveAll(listOfLevels));
                    }
                    finally { _skipDatabase = false; }

                    // The delete batch is started without awaiting it.
                    if (cloudConfig is not null && cloudUpdates is { Count: > 0 })
                        cloudConfig.SendLevelUpdatesAsync(_symbol, cloudUpdates, Models.TradingSystem.Enums.BraroroCloudConfigAction.DELETE).ConfigureAwait(false);
                }
            }

            if (listOfLevels.Count > 0)
            {
                OnLevelsRemoved?.Invoke(this, new(_symbol, listOfLevels, false));
                ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _symbol, listOfLevels) { IsShadowRemove = isShadowRemove });
            }

            if ((needUnsubscribe && !HasActiveLevels()) || _priceLevelsStorage.Count is 0)
                Unsubscribe();
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.UnhandledException, ex);
        }
    }

    /// <summary>
    /// Removes every level of a kind, ServerAlert included when Signal is given. It leaves
    /// _skipDatabase unset, so the collection handler saves and syncs each removal as usual.
    /// </summary>
    public void Remove(PriceLevelType levelType)
    {
        var removedLevels = new HashSet<PriceLevel>();
        var needUnsubscribe = HasActiveLevels();

        lock (_snapshotLock)
        {
            foreach (var level in _priceLevelsStorage)
            {
                if (MatchesType(level, levelType))
                    _ = removedLevels.Add(level);
            }

            foreach (var level in removedLevels)
                _ = _priceLevelsStorage.Remove(level);
        }

        if (removedLevels.Count > 0)
        {
            OnLevelsRemoved?.Invoke(this, new(_symbol, removedLevels, false));
            ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _symbol, removedLevels));
        }

        if ((needUnsubscribe && !HasActiveLevels()) || _priceLevelsStorage.Count is 0)
            Unsubscribe();
    }

    /// <summary>
    /// With the default Undefined every level is removed; otherwise kinds are matched as in
    /// Remove(PriceLevelType).
    /// </summary>
    public void Clear(PriceLevelType only = PriceLevelType.Undefined)
    {
        var removedLevels = new HashSet<PriceLevel>();

        lock (_snapshotLock)
        {
            foreach (var level in _priceLevelsStorage)
            {
                if (only is PriceLevelType.Undefined || MatchesType(level, only))
                    _ = removedLevels.Add(level);
            }

            foreach (var level in removedLevels)
                _ = _priceLevelsStorage.Remove(level);
        }

        if (removedLevels.Count > 0)
        {
            OnLevelsRemoved?.Invoke(this, new(_symbol, removedLevels, false));
            ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelsMessage(PriceLevelActionType.Remove, _symbol, removedLevels));
        }

        // Clear unsubscribes only when no active levels remain.
        if (!HasActiveLevels())
            Unsubscribe();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A level fires when CrossesPrice reports the
    /// move from the previous tick to this one passing it and TryActivate accepts it. Example:
    /// previous 1000, tick 1010, a level at 1005 crosses and fires. Every fired level gets an
    /// Alerted bus message, but only the last one found gets a user notification.
    /// </summary>
    public Task ApplyNewTickAsync(Tick tick)
    {
        // The first tick, or a zero price on either side, only sets the reference price; a
        // crossing needs two nonzero prices.
        if (_lastTickPrice == 0 || tick.Price == 0)
        {
            _lastTickPrice = tick.Price;
            return Task.CompletedTask;
        }

        PriceLevel? activatedLevel = null;
        List<PriceLevel>? pendingCloudUpdates = null;
        bool needUnsubscribe;

        lock (_snapshotLock)
        {
            // The loop walks the cached array; a list change made by a handler replaces the cache
            // instead of altering this array.
            var levelsSnapshot = GetLevelsSnapshot();
            foreach (var priceLevel in levelsSnapshot)
            {
                if (priceLevel is null || !priceLevel.CrossesPrice(_lastTickPrice, tick.Price))
                    continue;

                if (!priceLevel.TryActivate(DateTime.UtcNow))
                    continue;

                HandleAlertActivation(priceLevel);
                activatedLevel = priceLevel;

                // A one-shot signal that fired is sent to the cloud as UPDATE carrying its
                // activated state; repeatable levels are not sent.
                if (priceLevel.Type == PriceLevelType.Signal && !priceLevel.IsRepeatable && IsLoaded && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading)
                {
                    pendingCloudUpdates ??= [];
                    pendingCloudUpdates.Add(priceLevel);
                }
            }

            // Decided inside the lock from the state after activation; the unsubscribe itself runs
            // after the lock is left.
            needUnsubscribe = !HasActiveLevels();
        }

        if (pendingCloudUpdates is not null)
        {
            foreach (var level in pendingCloudUpdates)
                TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.SendLevelUpdateAsync(_symbol, level, Models.TradingSystem.Enums.BraroroCloudConfigAction.UPDATE).ConfigureAwait(false);
        }

        if (activatedLevel is not null)
            DispatchAlertNotification(activatedLevel);

        if (needUnsubscribe)
            Unsubscribe();

        // The reference moves to this tick only after all levels were checked against the old one.
        _lastTickPrice = tick.Price;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces this owner's rows: the delete runs on the database at once, while new rows are only
    /// tracked by the context until the caller saves changes. One row per generated ID is written
    /// from the snapshot; IDs differing only in letter case count as one, and an ID already in the
    /// table is skipped.
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        if (context is not ExchangeDBContext dbContext)
            return;

        dbContext.DOMPriceLevels.Where(x => x.OwnerID == _ownerId).ExecuteDelete();
        var processedLevelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var level in GetLevelsSnapshot())
        {
            var levelId = DBPriceLevel.GenerateID(_ownerId, level);
            if (processedLevelIds.Contains(levelId))
                continue;

            _ = processedLevelIds.Add(levelId);

            if (!dbContext.DOMPriceLevels.Any(x => x.ID == levelId))
                _ = dbContext.DOMPriceLevels.Add(new DBPriceLevel(levelId, _ownerId, level));
        }
    }

    /// <summary>
    /// Runs with IsLoaded still false, so levels restored here are neither saved back nor sent to
    /// the cloud; the finally sets IsLoaded even when reading fails. A context of another type just
    /// marks the storage loaded.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        bool hasCurrentLevels;

        lock (_snapshotLock)
            hasCurrentLevels = _priceLevelsStorage.Count > 0;

        if (context is not ExchangeDBContext dbContext)
        {
            IsLoaded = true;
            return;
        }

        try
        {
            var savedLevels = dbContext.DOMPriceLevels.Where(x => x.OwnerID == _ownerId).ToList();

            if (hasCurrentLevels)
            {
                // Keep the live list alive; just refresh source/timeframe metadata of levels already present.
                foreach (var savedLevel in savedLevels)
                {
                    var level = this[savedLevel.GetSource().ID];
                    if (level is null)
                        continue;

                    // A level with a cloud drawing type and a positive TimePoint is treated as a
                    // chart level whatever the row says; otherwise the row's source wins.
                    // TimePoint is overwritten only when the level has no cloud drawing type.
                    level.Source = level.HasCloudDrawingType && level.TimePoint > 0
                        ? PriceLevelSourceType.Chart
                        : savedLevel.Source;

                    if (!level.HasCloudDrawingType)
                        level.TimePoint = savedLevel.TimePoint;

                    level.TimeFrame = savedLevel.TimeFrame;
                }
            }
            else
            {
                // Empty list: rebuild from the rows, stamping each with this symbol's name,
                // exchange and type, then subscribe once after all are added.
                lock (_snapshotLock)
                    _priceLevelsStorage.Clear();

                foreach (var savedLevel in savedLevels)
                {
                    var source = savedLevel.GetSource();
                    if (source is null)
                        continue;

                    source.SymbolName = _symbol.Name;
                    source.ExchangeType = _symbol.Exchange;
                    source.SymbolType = _symbol.Type;
                    // isLoading true skips the server-alert detour and the per-level subscribe in
                    // Add.
                    Add(source, true);
                }

                Subscribe();
            }
        }
        finally
        {
            IsLoaded = true;
        }
    }

    /// <summary>
    /// The collection handler is detached first, then the per-level handlers are removed through a
    /// copy of the list; the levels themselves stay in the list.
    /// </summary>
    public void Dispose()
    {
        _priceLevelsStorage.CollectionChanged -= PriceLevelStorageChanged_Handler;

        PriceLevel[] snapshot;
        lock (_snapshotLock)
            snapshot = [.. _priceLevelsStorage];

        foreach (var level in snapshot)
        {
            level.PropertyChanged -= PriceLevel_PropertyChanged;
            level.PriceChanged -= PriceLevel_PriceChanged;
        }
    }

    /// <summary>
    /// Adds one setting row per default under keys such as PriceLevelsStorage.DefaultThick; numbers
    /// use invariant culture and dash styles are stored as their integer value. The rows are only
    /// added to the context here.
    /// </summary>
    internal static void SaveToDB(LayoutDBContext layoutContext)
    {
        ProgramCore.LogManager.Logging(AppNotification.PriceLevelsSettingsSaving);

        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultThick)), DefaultThick.ToString(CultureInfo.InvariantCulture)));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultSimpleColor)), DefaultSimpleColor.ToString()));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultSignalColor)), DefaultSignalColor.ToString()));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultDashStyle)), ((int)DefaultDashStyle).ToString(CultureInfo.InvariantCulture)));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultSignalDashStyle)), ((int)DefaultSignalDashStyle).ToString(CultureInfo.InvariantCulture)));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultIsRepeatable)), DefaultIsRepeatable.ToString()));
        layoutContext.Add(new DBSettingItem(SettingsKey(nameof(DefaultHasPush)), DefaultHasPush.ToString()));

        ProgramCore.LogManager.Logging(AppNotification.PriceLevelsSettingsSaved);
    }

    /// <summary>
    /// Each default keeps its current value when its row is missing or does not parse, except
    /// DefaultHasPush, which becomes false. Colors go through the setters, so the translucent
    /// variants follow.
    /// </summary>
    internal static void LoadFromDB(LayoutDBContext layoutContext)
    {
        DefaultThick = layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultThick))) is { } _defaultThick && int.TryParse(_defaultThick.Data, CultureInfo.InvariantCulture, out int thick) ? thick : DefaultThick;
        DefaultSimpleColor = ColorsUtility.ConvertStringToColor(layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultSimpleColor)))?.Data, DefaultSimpleColor);
        DefaultSignalColor = ColorsUtility.ConvertStringToColor(layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultSignalColor)))?.Data, DefaultSignalColor);
        DefaultDashStyle = layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultDashStyle))) is { } defaultDashStyle && int.TryParse(defaultDashStyle.Data, CultureInfo.InvariantCulture, out int dashStyle) ? (DashStyle)dashStyle : DefaultDashStyle;
        DefaultSignalDashStyle = layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultSignalDashStyle))) is { } defaultSignalDashStyle && int.TryParse(defaultSignalDashStyle.Data, CultureInfo.InvariantCulture, out int signalDashStyle) ? (DashStyle)signalDashStyle : DefaultSignalDashStyle;
        DefaultIsRepeatable = layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultIsRepeatable))) is { } defaultIsRepeatable && bool.TryParse(defaultIsRepeatable.Data, out bool isRepeatable) ? isRepeatable : DefaultIsRepeatable;
        DefaultHasPush = layoutContext.Find<DBSettingItem>(SettingsKey(nameof(DefaultHasPush))) is { } defaultHasPush && bool.TryParse(defaultHasPush.Data, out bool hasPush) && hasPush;
    }

    /// <summary>
    /// Applies the new tick size under the lock, then reports a PriceLong change for every level
    /// outside it.
    /// </summary>
    internal void UpdateTickSize(byte tickSize)
    {
        lock (_snapshotLock)
        {
            foreach (var level in _priceLevelsStorage)
                level.UpdateTickSize(tickSize);
        }

        foreach (var level in GetLevelsSnapshot())
            OnLevelChanged?.Invoke(this, new(level, nameof(PriceLevel.PriceLong)));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the cloud work continues in
    /// AddNewLevelWithPushAsync without being awaited. A level whose ID is already stored is
    /// ignored.
    /// </summary>
    internal Task AddNewLevelAsync(PriceLevel level)
    {
        if (this[level.ID] is not null)
            return Task.CompletedTask;

        var cloudConfig = TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig;

        // Push is decided before the type is rewritten below: a ServerAlert always asks for push,
        // a Signal only when DefaultHasPush is set, and either one only with cloud sync ready,
        // push enabled in settings and an exchange that supports server alerts.
        bool shouldTrackPush = level.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert
                            && (DefaultHasPush || level.Type is PriceLevelType.ServerAlert)
                            && ShouldRegisterCloudSync
                            && ProgramCore.ConfigManager.General.IsLevelPushEnabled
                            && BraroroCloudConfig.IsSupportServerAlerts(_symbol.Exchange);

        // A server alert is stored locally as a Signal first; the push step follows in
        // AddNewLevelWithPushAsync.
        if (level.Type is PriceLevelType.ServerAlert)
            level.Map(level.WithType(PriceLevelType.Signal));

        if (IsLoaded && level.Price > 0m && cloudConfig.CanSyncLevels)
            cloudConfig.TrackNewLevelCreation(level.ID);

        cloudConfig.ApplyLocalLevelChange(() => Add(level, isLoading: false, limitsValidated: true));

        // Continues only when the given instance is now the stored one, that is, the Add above
        // stored it and did not fail.
        if (this[level.ID] == level)
            _ = AddNewLevelWithPushAsync(level, shouldTrackPush);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Every kind but ServerAlert passes. A ServerAlert needs an exchange with server alert
    /// support, cloud sync ready and a cloud config able to sync levels; otherwise the user is
    /// notified and false is returned.
    /// </summary>
    internal bool ValidateCreation(PriceLevelType type)
    {
        if (type is not PriceLevelType.ServerAlert
                 || (BraroroCloudConfig.IsSupportServerAlerts(_symbol.Exchange)
                 && ShouldRegisterCloudSync
                 && TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.CanSyncLevels))
            return true;

        ProgramCore.Notifier.Publish(AppNotification.ServerAlertUnavailable, new NotificationSettings(NotificationType.Both));
        return false;
    }

    /// <summary>
    /// Switches a stored level among Simple, Signal and ServerAlert; false means no change was made
    /// or push could not be enabled. IsChangingType blocks a second change of the same level while
    /// one is in progress, and the level must be the stored instance.
    /// </summary>
    internal async Task<bool> ChangeTypeAsync(PriceLevel level, PriceLevelType type, Action<int>? onLimitReached = null)
    {
        if (level.IsChangingType || this[level.ID] != level)
            return false;

        if (level.Type is not (PriceLevelType.Simple or PriceLevelType.Signal or PriceLevelType.ServerAlert)
            || type is not (PriceLevelType.Simple or PriceLevelType.Signal or PriceLevelType.ServerAlert))
            return false;

        // The same type counts as success without any work.
        if (level.Type == type)
            return true;

        if (type is PriceLevelType.ServerAlert && (!ProgramCore.ConfigManager.General.IsLevelPushEnabled || !BraroroCloudConfig.IsSupportServerAlerts(_symbol.Exchange)))
            return false;

        var cloudConfig = TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig;
        if (type is PriceLevelType.ServerAlert)
        {
            // Server alerts need a positive price, so a level without one cannot be switched here.
            if (level.Price <= decimal.Zero)
                return false;

            level.IsChangingType = true;
            try
            {
                // A simple level is first rebuilt as a Signal with the same ID, price, look,
                // source and time data and a fresh UTC timestamp, then mapped in, subscribed and
                // broadcast, so it can already fire locally before push is requested.
                if (level.Type is PriceLevelType.Simple)
                {
                    var signalLevel = new PriceLevel(level.ID,
                        level.SymbolName,
                        level.ExchangeType,
                        level.SymbolType,
                        PriceLevelType.Signal,
                        DateTime.UtcNow,
                        level.Price,
                        level.Color,
                        level.Thick,
                        false,
                        false,
                        level.TickSize,
                        level.WithType(PriceLevelType.Signal).DashStyle)
                    {
                        Source = level.Source,
                        TimePoint = level.TimePoint,
                        TimeFrame = level.TimeFrame
                    };
                    cloudConfig.ApplyLocalLevelChange(() => level.Map(signalLevel));
                    Subscribe();
                    ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, level));
                }

                // Without level sync the level is sent as an update and the call reports false,
                // leaving the level a Signal.
                if (!cloudConfig.CanSyncLevels)
                {
                    await cloudConfig.SendLevelUpdateAsync(_symbol, level, Models.TradingSystem.Enums.BraroroCloudConfigAction.UPDATE).ConfigureAwait(true);
                    return false;
                }

                // Success needs push to be enabled, the level to be still stored and its type to
                // be ServerAlert after the await.
                if (!await cloudConfig.EnableLevelPushAsync(level, onLimitReached).ConfigureAwait(true)
                    || this[level.ID] != level
                    || level.Type is not PriceLevelType.ServerAlert)
                    return false;

                // A successful switch makes push the default for later signal levels.
                DefaultHasPush = true;
                ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, level));
                return true;
            }
            finally
            {
                level.IsChangingType = false;
            }
        }

        // Other switches map a retyped copy into the stored level, update the default push choice
        // and the trade subscription, and send the edit locally and to the cloud.
        var proposed = level.WithType(type);
        cloudConfig.ApplyLocalLevelChange(() => level.Map(proposed));

        // ServerAlert requests returned above, so on this path a switch to Signal clears
        // DefaultHasPush.
        if (type is PriceLevelType.Signal or PriceLevelType.ServerAlert)
            DefaultHasPush = type is PriceLevelType.ServerAlert;

        if (level.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert)
            Subscribe();
        else if (!HasActiveLevels())
            Unsubscribe();

        ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, level));
        await cloudConfig.SendLevelUpdateAsync(_symbol, level, Models.TradingSystem.Enums.BraroroCloudConfigAction.UPDATE).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// A ServerAlert still pending creation that gets its first positive price is promoted through
    /// PromoteProvisionalServerAlertAsync with a copy carrying the new price, without editing the
    /// stored level here. Other edits set the price, which raises PriceChanged and its handler, and
    /// broadcast an Edit.
    /// </summary>
    internal void ChangePrice(PriceLevel editedLevel, long priceLong)
    {
        if (priceLong > 0 && editedLevel.Type is PriceLevelType.ServerAlert && _pendingCreationIds.Contains(editedLevel.ID))
        {
            var proposed = editedLevel.WithType(editedLevel.Type);
            proposed.PriceLong = priceLong;
            _ = PromoteProvisionalServerAlertAsync(editedLevel, proposed);
            return;
        }

        editedLevel.PriceLong = priceLong;
        ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, editedLevel));
    }

    /// <summary>
    /// Same rules as the long overload, with the price given as a decimal.
    /// </summary>
    internal void ChangePrice(PriceLevel editedLevel, decimal price)
    {
        if (price > 0 && editedLevel.Type is PriceLevelType.ServerAlert && _pendingCreationIds.Contains(editedLevel.ID))
        {
            var proposed = editedLevel.WithType(editedLevel.Type);
            proposed.Price = price;
            _ = PromoteProvisionalServerAlertAsync(editedLevel, proposed);
            return;
        }

        editedLevel.Price = price;
        ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, editedLevel));
    }

    /// <summary>
    /// Clears the activated state so the level can fire again, and resubscribes to trades since it
    /// may be active once more.
    /// </summary>
    internal void ResetActiveState(PriceLevel editedLevel)
    {
        editedLevel.IsActivated = false;
        ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.ResetAlertedState, _symbol, editedLevel));
        Subscribe();
    }

    internal void Subscribe()
    {
        // A trade subscription is opened only when an active level exists and the owner is
        // connected. The flag stops a second subscribe request.
        if (_isSubscribedToTrades || !HasActiveLevels() || _symbol.Owner.ShortStatus is not ExchangeStatus.Connected)
            return;

        _isSubscribedToTrades = true;
        _ = _symbol.CombinedSubscribeAsync(new(SubscriptionType.Trades));
    }

    internal void Unsubscribe()
    {
        if (!_isSubscribedToTrades)
            return;

        _isSubscribedToTrades = false;
        // The flag is cleared even when the owner is not connected. In that case no unsubscribe
        // request is sent.
        if (_symbol.Owner.ShortStatus is ExchangeStatus.Connected)
            _ = _symbol.CombinedUnsubscribeAsync(new(SubscriptionType.Trades));
    }

    /// <summary>
    /// Double-checked rebuild: the unlocked test serves the cached array, and the test is repeated
    /// under the lock so only one caller copies the list after a change. The array holds the live
    /// level objects, so property edits show through without a rebuild.
    /// </summary>
    internal PriceLevel[] GetLevelsSnapshot()
    {
        if (!_isSnapshotDirty)
            return _orderedLevelsSnapshot;

        lock (_snapshotLock)
        {
            if (_isSnapshotDirty)
            {
                _orderedLevelsSnapshot = [.. _priceLevelsStorage];
                _isSnapshotDirty = false;
            }
        }

        return _orderedLevelsSnapshot;
    }

    /// <summary>
    /// Merges a level received from the cloud, or a snapshot entry when isSnapshot is true. A live
    /// update older than the stored copy, compared in UTC, is dropped; snapshot entries always
    /// apply. wasActivated keeps the incoming activated flag before it is rewritten below.
    /// </summary>
    internal void ApplyCloudLevel(PriceLevel incoming, bool isSnapshot)
    {
        var wasActivated = incoming.IsActivated;
        var changed = false;
        PriceLevel applied;

        lock (_snapshotLock)
        {
            var current = this[incoming.ID];
            if (current is not null && !isSnapshot && current.Timestamp.ToUniversalTime() > incoming.Timestamp.ToUniversalTime())
                return;

            // The stored level counts as the same when it exists, has the same type or both are
            // alert kinds, and shares price and repeat setting; equalState adds that it has
            // already fired locally.
            var sameStoredLevel = current is not null
                                  && (current.Type == incoming.Type
                                      || (current.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert
                                          && incoming.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert))
                                  && current.Price == incoming.Price
                                  && current.IsRepeatable == incoming.IsRepeatable;
            var equalState = sameStoredLevel && current!.IsActivated;

            // Server alerts and repeatable levels take the local activated state, not the cloud's;
            // a one-shot level that already fired locally stays activated. Example: a live
            // ServerAlert update marked activated, local copy not fired: equalState is false, the
            // incoming flag becomes false, Map copies it, and TryActivate below fires the alert.
            if (incoming.Type is PriceLevelType.ServerAlert || incoming.IsRepeatable)
                incoming.IsActivated = equalState;
            else if (sameStoredLevel && equalState)
                incoming.IsActivated = true;

            if (current is null)
            {
                applied = incoming;
                // New levels go through Add with isLoading equal to isSnapshot, so a snapshot
                // entry skips the server-alert detour and the per-level subscribe.
                Add(applied, isSnapshot);
            }
            else
            {
                applied = current;
                // Fields the cloud copy may lack are kept from the stored level: its TimePoint
                // when the incoming level has no cloud drawing type, and its time frame when both
                // are chart levels.
                if (!incoming.HasCloudDrawingType)
                    incoming.TimePoint = current.TimePoint;

                if (current.Source == PriceLevelSourceType.Chart && incoming.Source == PriceLevelSourceType.Chart)
                    incoming.TimeFrame = current.TimeFrame;

                applied.Map(incoming);
            }

            // A server alert that fired remotely fires here too, silently during snapshots; only a
            // live update produces a user notification. A one-shot Signal that fired elsewhere but
            // not here gets only a silent Alerted message.
            if (wasActivated && incoming.Type is PriceLevelType.ServerAlert && (!isSnapshot || !equalState) && applied.TryActivate(DateTime.UtcNow))
            {
                HandleAlertActivation(applied, isSilentForUser: isSnapshot);
                changed = !isSnapshot;
            }
            else if (wasActivated && !equalState && applied.Type is PriceLevelType.Signal && !applied.IsRepeatable && current is not null)
                HandleAlertActivation(applied, isSilentForUser: true);
        }

        // The subscription follows the merged state, and the notification is dispatched after the
        // lock is left.
        if (HasActiveLevels()) Subscribe();
        else Unsubscribe();

        if (changed)
            DispatchAlertNotification(applied);
    }

    /// <summary>
    /// Applies a local copy in snapshot mode: no timestamp check and nothing shown to the user.
    /// </summary>
    internal void RestoreLocalLevel(PriceLevel incoming) => ApplyCloudLevel(incoming, isSnapshot: true);

    /// <summary>
    /// Asking for Signal also matches ServerAlert levels; every other kind must match exactly, so
    /// asking for ServerAlert does not match a Signal.
    /// </summary>
    private static bool MatchesType(PriceLevel level, PriceLevelType type) => level.Type == type || (type is PriceLevelType.Signal && level.Type is PriceLevelType.ServerAlert);

    /// <summary>
    /// Chooses how a newly stored level reaches the cloud: kept local, created with push, or
    /// created plainly. A known creation limit means the quota is used up: push is turned off by
    /// default, the cloud config switches new levels to local, the level is kept local and the user
    /// is shown the limit. Errors are logged, not rethrown.
    /// </summary>
    private async Task AddNewLevelWithPushAsync(PriceLevel level, bool usePush)
    {
        try
        {
            var cloudConfig = TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig;
            // The limit is checked against the level as it would be sent, as a ServerAlert when
            // push is wanted.
            var proposed = new BraroroPriceLevelConfig(usePush ? level.WithType(PriceLevelType.ServerAlert) : level);
            int? pushQuotaLimit = ShouldRegisterCloudSync && cloudConfig.CanSyncLevels
                ? cloudConfig.GetKnownCreationLimit(this, proposed)
                : null;

            if (pushQuotaLimit is not null)
            {
                DefaultHasPush = false;
                cloudConfig.UseLocalLevelsAfterQuota();
            }

            if (pushQuotaLimit is not null || (!usePush && cloudConfig.NewLevelsAreLocal))
                await cloudConfig.KeepLevelLocalAsync(level).ConfigureAwait(true);
            else if (usePush && cloudConfig.CanSyncLevels && level.Price > decimal.Zero)
            {
                // Push path: creation is tracked and push is enabled while IsChangingType blocks
                // type changes; a quota hit reported through PushQuotaReached sets pushQuotaLimit.
                cloudConfig.TrackNewLevelCreation(level.ID);
                level.IsChangingType = true;
                try
                {
                    await cloudConfig.EnableLevelPushAsync(level, PushQuotaReached).ConfigureAwait(true);
                }
                finally
                {
                    level.IsChangingType = false;
                }
            }
            else if (IsLoaded && level.Price > decimal.Zero)
            {
                // No push: a loaded level with a positive price is sent as a plain CREATE.
                cloudConfig.TrackNewLevelCreation(level.ID);
                await cloudConfig.SendLevelUpdateAsync(_symbol, level, Models.TradingSystem.Enums.BraroroCloudConfigAction.CREATE).ConfigureAwait(true);
            }

            // Shown both for a limit known up front and for one reported by the push callback
            // during the await.
            if (pushQuotaLimit is not null)
                ProgramCore.ShowSignalPushLimit(pushQuotaLimit.Value);

            // The local function captures pushQuotaLimit, so its assignment is visible once
            // EnableLevelPushAsync returns.
            void PushQuotaReached(int limit) => pushQuotaLimit = limit;
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
        }
    }

    /// <summary>
    /// Turns a provisional server alert into a real one: if the level is still stored, the proposed
    /// copy is mapped in as a Signal, the ID leaves the pending set, trades are subscribed, the
    /// edit is broadcast, and once loaded the push creation runs as for a new level. Errors are
    /// logged.
    /// </summary>
    private async Task PromoteProvisionalServerAlertAsync(PriceLevel level, PriceLevel proposed)
    {
        BraroroCloudConfig cloudConfig;

        try
        {
            cloudConfig = TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig;
            if (this[level.ID] != level)
                return;

            cloudConfig.ApplyLocalLevelChange(() => level.Map(proposed.WithType(PriceLevelType.Signal)));
            _ = _pendingCreationIds.Remove(level.ID);
            Subscribe();
            ProgramCore.BusService.SendMessage(this, typeof(IPriceLevelListener), new PriceLevelMessage(PriceLevelActionType.Edit, _symbol, level));
            if (IsLoaded)
                await AddNewLevelWithPushAsync(level, true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ProgramCore.LogManager.Logging(AppNotification.CloudConfigException, ex);
        }
    }

    /// <summary>
    /// Only the first key is used: SettingsKey("DefaultThick") gives
    /// "PriceLevelsStorage.DefaultThick".
    /// </summary>
    private static string SettingsKey(params object[] keys) => $"{nameof(PriceLevelsStorage)}.{keys[0]}";

    /// <summary>
    /// Broadcasts an Alerted message carrying isSilentForUser, which ApplyCloudLevel sets for
    /// snapshot replays and for one-shot signals that fired elsewhere.
    /// </summary>
    private void HandleAlertActivation(PriceLevel level, bool isSilentForUser = false)
        => ProgramCore.BusService.SendMessage(this,
                                              typeof(IPriceLevelListener),
                                              new PriceLevelMessage(PriceLevelActionType.Alerted, _symbol, level)
                                              {
                                                  IsSilentForUser = isSilentForUser
                                              });

    /// <summary>
    /// Chart levels get a chart signal notification; levels from any other source get an order book
    /// one.
    /// </summary>
    private void DispatchAlertNotification(PriceLevel level)
    {
        if (level.Source == PriceLevelSourceType.Chart)
        {
            ProgramCore.NotificationProvider.TriggerChartSignalLevelNotification(level, _symbol);
            return;
        }

        ProgramCore.NotificationProvider.TriggerOrderBookSignalLevelNotification(level, _symbol);
    }

    /// <summary>
    /// Runs synchronously for every list change, inside the lock when the change comes from Add or
    /// Remove, and first marks the snapshot stale.
    /// </summary>
    private void PriceLevelStorageChanged_Handler(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _isSnapshotDirty = true;

        if (e.Action is NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            var isLoaded = IsLoaded && !_skipDatabase && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading;
            foreach (PriceLevel item in e.NewItems)
            {
                item.PropertyChanged += PriceLevel_PropertyChanged;
                item.PriceChanged += PriceLevel_PriceChanged;
                // A level without a positive price is provisional: its ID is remembered as pending
                // and nothing is sent. Others are sent as CREATE when loaded, not skipped and the
                // cloud config is not loading. Example: a level added with PriceLong 0 is held
                // back until a later change.
                if (item.PriceLong <= 0)
                    _ = _pendingCreationIds.Add(item.ID);
                else if (isLoaded)
                    TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.SendLevelUpdateAsync(_symbol, item, Models.TradingSystem.Enums.BraroroCloudConfigAction.CREATE).ConfigureAwait(false);
            }

            // Saving is requested for the whole symbol, not only the new items.
            if (IsLoaded && !_skipDatabase)
                TradeApp.TradingSystem.TradingCore.ExchangeStorage.SaveLevelsToDB(_symbol);
        }
        else if (e.Action is NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            List<IPriceLevel>? deletedCloudLevels = null;
            foreach (PriceLevel item in e.OldItems)
            {
                item.PropertyChanged -= PriceLevel_PropertyChanged;
                item.PriceChanged -= PriceLevel_PriceChanged;
                // Removing a pending level only drops its ID, since it was never sent; others get
                // a fresh timestamp and go out in one DELETE batch.
                var isPendingCreation = _pendingCreationIds.Remove(item.ID);
                if (IsLoaded && !_skipDatabase && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading && !isPendingCreation)
                {
                    item.Timestamp = DateTime.Now;
                    (deletedCloudLevels ??= []).Add(item);
                }
            }

            if (deletedCloudLevels is not null)
                TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.SendLevelUpdatesAsync(_symbol, deletedCloudLevels, Models.TradingSystem.Enums.BraroroCloudConfigAction.DELETE).ConfigureAwait(false);

            if (IsLoaded && !_skipDatabase)
                TradeApp.TradingSystem.TradingCore.ExchangeStorage.SaveLevelsToDB(_symbol);
        }
        else if (e.Action is NotifyCollectionChangedAction.Reset && IsLoaded)
        {
            // A reset carries no items, so only a save is requested.
            TradeApp.TradingSystem.TradingCore.ExchangeStorage.SaveLevelsToDB(_symbol);
        }
    }

    /// <summary>
    /// IsChangingType edits are ignored. Other changes get a fresh local timestamp unless the cloud
    /// config is loading, are forwarded as OnLevelChanged and request a save once loaded.
    /// </summary>
    private void PriceLevel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsChangingType")
            return;

        if (sender is not PriceLevel changedLevel)
            return;

        if (!TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading)
            changedLevel.Timestamp = DateTime.Now;

        OnLevelChanged?.Invoke(this, new(changedLevel, e.PropertyName));

        if (IsLoaded)
            TradeApp.TradingSystem.TradingCore.ExchangeStorage.SaveLevelsToDB(_symbol);

        // Cloud sync skips PriceLong changes and activation changes, except a one-shot Signal
        // reset to not activated. A level still pending creation is sent as CREATE and leaves the
        // pending set, later changes go as UPDATE. Example: a pending level with a positive price
        // changes color: CREATE; its next color change: UPDATE.
        if (IsLoaded && !TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading && changedLevel.PriceLong > 0
            && !string.Equals(e.PropertyName, nameof(PriceLevel.PriceLong), StringComparison.Ordinal)
            && (!string.Equals(e.PropertyName, nameof(PriceLevel.IsActivated), StringComparison.Ordinal)
                || (!changedLevel.IsActivated && changedLevel.Type is PriceLevelType.Signal && !changedLevel.IsRepeatable)))
        {
            var action = _pendingCreationIds.Remove(changedLevel.ID)
                         ? Models.TradingSystem.Enums.BraroroCloudConfigAction.CREATE
                         : Models.TradingSystem.Enums.BraroroCloudConfigAction.UPDATE;
            TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.SendLevelUpdateAsync(_symbol, changedLevel, action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moving a Signal or ServerAlert re-arms it: the activated flag and last activation time are
    /// cleared and trades are resubscribed, unless the cloud config is loading. The old and new
    /// prices are forwarded and a save is requested once loaded.
    /// </summary>
    private void PriceLevel_PriceChanged(object? sender, PriceChangedEventArgs e)
    {
        if (sender is not PriceLevel changedLevel)
            return;

        if (!TradeApp.TradingSystem.TradingCore.BraroroLK.CloudConfig.IsLoading && changedLevel.Type is PriceLevelType.Signal or PriceLevelType.ServerAlert)
        {
            changedLevel.IsActivated = false;
            changedLevel.LastActivatedTime = default;
            Subscribe();
        }

        OnLevelChanged?.Invoke(this, new(changedLevel, e.OldPrice, e.NewPrice));

        if (IsLoaded)
            TradeApp.TradingSystem.TradingCore.ExchangeStorage.SaveLevelsToDB(_symbol);
    }
}
