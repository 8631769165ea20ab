/*
 * Holds the settings of one tab group: chart placement and time frames, the group name, the
 * ordered list of exchange connections shown in the group, and per-slot indicator layouts stored
 * as JSON. Static members keep the defaults that every new instance copies in its constructor;
 * ChangeDefault and SetIndicatorLayout feed an instance's choices back into those defaults.
 * Defaults and instances are persisted as key/value DBSettingItem rows through an EF Core
 * DbContext, with keys built by Key. Loading falls back to the built-in defaults for missing or
 * unparsable rows. Version-0 data has its connection list converted into separate Future and Spot
 * records. When no default connections are stored, a list is built from the live exchange
 * storages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Braroro.Enums;
using Braroro.Utils;
using Microsoft.EntityFrameworkCore;
using SpanJson;
using TradeApp.Core.Enums;
using TradeApp.Core.Utils;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.ViewModels.Docking.Documents;
using TradeApp.TradingSystem;
using TradeApp.TradingSystem.Interfaces;


namespace TradeApp.Models.Configuration.App;

/// <summary>
/// Instances are tied to a TabGroupViewModel whose Id scopes their database keys; clones use a null
/// owner.
/// </summary>
internal sealed class TabGroupConfig
{
    public static readonly string DefaultGroupName = "TabGroupTitle";
    /// <summary>
    /// Written with every save; data read without a parsable version counts as version 0 and has
    /// its connections converted by ConvertConnectionsListToUnified.
    /// </summary>
    public static readonly double Version = 1.0;

    private TabGroupViewModel _owner;
    /// <summary>
    /// Sort rank of symbol types when default connections are built from exchange providers: Spot
    /// first, then Future, then Unified, with any other type after these.
    /// </summary>
    private static readonly Dictionary<SymbolType, int> SLOT_ORDER = new() { [SymbolType.Spot] = 0, [SymbolType.Future] = 1, [SymbolType.Unified] = 2 };

    public static bool DefaultHideEmptyTab { get; private set; } = true;
    public static bool DefaultSeparateCharts { get; private set; } = true;
    public static GroupChartLocation DefaultChartLocation { get; private set; } = GroupChartLocation.Bottom;
    public static KlineIntervalType DefaultChartTimeFrame { get; private set; } = KlineIntervalType.FiveMinutes;
    public static TimeFrame DefaultClustersTimeFrame { get; private set; } = TimeFrame.FiveMinutes;
    public static List<GroupConnectionRecord> DefaultConnections { get; private set; } = [];
    /// <summary>
    /// Allow-list of ten exchange and symbol-type pairs, as HashCode.Combine values;
    /// InitializeDefaultConnections adds a pair only when its hash is in this list.
    /// </summary>
    public static ImmutableList<int> DefaultConnectionsHashCode { get; private set; } =
    [
        HashCode.Combine(ExchangeType.Binance, SymbolType.Future),
        HashCode.Combine(ExchangeType.Binance, SymbolType.Spot),
        HashCode.Combine(ExchangeType.Bybit, SymbolType.Future),
        HashCode.Combine(ExchangeType.Bybit, SymbolType.Spot),
        HashCode.Combine(ExchangeType.OKX, SymbolType.Future),
        HashCode.Combine(ExchangeType.OKX, SymbolType.Spot),
        HashCode.Combine(ExchangeType.GateIo, SymbolType.Future),
        HashCode.Combine(ExchangeType.GateIo, SymbolType.Spot),
        HashCode.Combine(ExchangeType.Bitget, SymbolType.Future),
        HashCode.Combine(ExchangeType.Bitget, SymbolType.Spot),
    ];

    /// <summary>
    /// Maps slot keys from GetSlotKey to serialized ChartLayout JSON, compared ordinally; new
    /// instances copy it and SetIndicatorLayout updates it.
    /// </summary>
    public static Dictionary<string, string> DefaultIndicatorLayouts { get; } = new(StringComparer.Ordinal);

    public bool HideEmptyTab { get; set; }

    public bool SeparateCharts { get; set; }

    public GroupChartLocation ChartLocation { get; set; }

    public KlineIntervalType ChartTimeFrame { get; set; }

    public TimeFrame ClustersTimeFrame { get; set; }

    public string GroupName { get; set; }

    public static float DefaultChartsPanelPropotions { get; set; } = 0.25f;

    public static float DefaultDomPanelPropotions { get; set; } = 0.75f;

    public List<GroupConnectionRecord> Connections { get; set; } = [];


    /// <summary>
    /// Same shape as DefaultIndicatorLayouts, for this group; the getter-only dictionary is
    /// refilled in place on load and clone.
    /// </summary>
    public Dictionary<string, string> IndicatorLayouts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Copies every static default into the instance; Connections gets its own list, so adding or
    /// removing entries here leaves DefaultConnections unchanged.
    /// </summary>
    public TabGroupConfig(TabGroupViewModel owner)
    {
        _owner = owner;

        HideEmptyTab = DefaultHideEmptyTab;
        SeparateCharts = DefaultSeparateCharts;
        ChartLocation = DefaultChartLocation;
        ChartTimeFrame = DefaultChartTimeFrame;
        ClustersTimeFrame = DefaultClustersTimeFrame;
        GroupName = DefaultGroupName;
        Connections.AddRange(DefaultConnections);
        foreach (var kv in DefaultIndicatorLayouts)
            IndicatorLayouts[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Only stages rows on the context; persisting them needs a later save on that context. Keys
    /// have no owner part, e.g. "TabGroupConfig.DefaultHideEmptyTab".
    /// </summary>
    public static void SaveDefaultToDB(DbContext context)
    {
        context.Add(new DBSettingItem(Key("Version"), Version.ToString(CultureInfoUtility.DefaultCultureInfo)));
        context.Add(new DBSettingItem(Key("DefaultHideEmptyTab"), DefaultHideEmptyTab.ToString()));
        context.Add(new DBSettingItem(Key("DefaultSeparateCharts"), DefaultSeparateCharts.ToString()));
        context.Add(new DBSettingItem(Key("DefaultChartLocation"), DefaultChartLocation.AsString()));
        context.Add(new DBSettingItem(Key("DefaultChartTimeFrame"), DefaultChartTimeFrame.AsString()));
        context.Add(new DBSettingItem(Key("DefaultConnections"), JsonSerializer.Generic.Utf16.Serialize(DefaultConnections)));
        context.Add(new DBSettingItem(Key("DefaultClustersTimeFrame"), DefaultClustersTimeFrame.AsString()));
        context.Add(new DBSettingItem(Key("DefaultDomPanelPropotions"), DefaultDomPanelPropotions.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(Key("DefaultChartsPanelPropotions"), DefaultChartsPanelPropotions.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(Key("DefaultIndicatorLayouts"), JsonSerializer.Generic.Utf16.Serialize(DefaultIndicatorLayouts)));
    }

    /// <summary>
    /// Rebuilds the static defaults from rows written by SaveDefaultToDB; each missing or
    /// unparsable value falls back to its built-in default.
    /// </summary>
    public static void LoadDefaultFromDB(DbContext context)
    {
        var version = context.Find<DBSettingItem>(Key("Version"));
        double loadVersion = 0;
        if (version != null && double.TryParse(version.Data, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var ver))
        {
            loadVersion = ver;
        }
        var item = context.Find<DBSettingItem>(Key("DefaultHideEmptyTab"));
        bool value = default;
        // Missing or unparsable rows make the left side true, so the result is true; otherwise it
        // is the parsed value, e.g. "False" gives false | false = false.
        var result = (item == null || !bool.TryParse(item.Data, out value)) | value;
        DefaultHideEmptyTab = result;

        item = context.Find<DBSettingItem>(Key("DefaultSeparateCharts"));
        result = (item == null || !bool.TryParse(item.Data, out value)) | value;
        DefaultSeparateCharts = result;

        item = context.Find<DBSettingItem>(Key("DefaultChartLocation"));
        DefaultChartLocation = item == null ? GroupChartLocation.Bottom : item.Data.FromString(GroupChartLocation.Bottom);

        item = context.Find<DBSettingItem>(Key("DefaultChartTimeFrame"));
        DefaultChartTimeFrame = item == null ? KlineIntervalType.FiveMinutes : item.Data.FromString(KlineIntervalType.FiveMinutes);

        item = context.Find<DBSettingItem>(Key("DefaultClustersTimeFrame"));
        DefaultClustersTimeFrame = item == null ? TimeFrame.FiveMinutes : item.Data.FromString(TimeFrame.FiveMinutes);

        item = context.Find<DBSettingItem>(Key("DefaultDomPanelPropotions"));
        DefaultDomPanelPropotions = item != null && float.TryParse(item.Data, CultureInfo.InvariantCulture, out var value2) ? value2 : 0.75f;

        item = context.Find<DBSettingItem>(Key("DefaultChartsPanelPropotions"));
        DefaultChartsPanelPropotions = item != null && float.TryParse(item.Data, CultureInfo.InvariantCulture, out value2) ? value2 : 0.25f;

        // Connections that are missing, blank or fail to deserialize all become an empty list,
        // which then triggers InitializeDefaultConnections below.
        item = context.Find<DBSettingItem>(Key("DefaultConnections"));
        if (item == null || string.IsNullOrWhiteSpace(item.Data))
            DefaultConnections = new List<GroupConnectionRecord>();
        else
            try
            {
                DefaultConnections = JsonSerializer.Generic.Utf16.Deserialize<List<GroupConnectionRecord>>(item.Data);
            }
            catch
            {
                DefaultConnections = new List<GroupConnectionRecord>();
            }
        // The empty case is rebuilt from the live exchange storages, so those storages need to be
        // populated before this runs; the conversion is skipped for a freshly built list.
        if (DefaultConnections.Count == 0)
            InitializeDefaultConnections();
        else
        if (loadVersion == 0)
            ConvertConnectionsListToUnified(DefaultConnections);

        LoadLayoutDictFromItem(context.Find<DBSettingItem>(Key("DefaultIndicatorLayouts")), DefaultIndicatorLayouts);
    }

    /// <summary>
    /// Slot key for the indicator layout dictionaries, e.g. Binance and Future give
    /// "Binance|Future", formatted with the invariant culture.
    /// </summary>
    public static string GetSlotKey(ExchangeType exchangeType, SymbolType symbolType) =>
        FormattableString.Invariant($"{exchangeType}|{symbolType}");

    /// <summary>
    /// Returns null when the slot has no stored layout.
    /// </summary>
    public ChartLayout GetIndicatorLayout(string slot)
    {
        if (!IndicatorLayouts.TryGetValue(slot, out var json))
            return null;
        return ChartLayout.Deserialize(json);
    }

    /// <summary>
    /// Every change also goes into DefaultIndicatorLayouts, so groups created later start with the
    /// last layout used for that slot. A layout without indicators removes the slot from both
    /// dictionaries instead of storing it.
    /// </summary>
    public void SetIndicatorLayout(string slot, ChartLayout part)
    {
        if (part.HasIndicators())
        {
            var json = part.Serialize();
            IndicatorLayouts[slot] = json;
            DefaultIndicatorLayouts[slot] = json;
        }
        else
        {
            IndicatorLayouts.Remove(slot);
            DefaultIndicatorLayouts.Remove(slot);
        }
    }

    /// <summary>
    /// Makes this config's settings the defaults for later groups; indicator layouts and panel
    /// proportions are not touched. The default list is cleared and refilled in place rather than
    /// replaced.
    /// </summary>
    public static void ChangeDefault(TabGroupConfig config)
    {
        DefaultHideEmptyTab = config.HideEmptyTab;
        DefaultSeparateCharts = config.SeparateCharts;
        DefaultChartLocation = config.ChartLocation;
        DefaultChartTimeFrame = config.ChartTimeFrame;
        DefaultClustersTimeFrame = config.ClustersTimeFrame;
        DefaultConnections.Clear();
        DefaultConnections.AddRange(config.Connections);
    }

    /// <summary>
    /// Next order for an enabled slot; enabled slots use orders below 999.
    /// </summary>
    public int GetNextVisualOrder() => GetNextVisualOrder(Connections);
    /// <summary>
    /// Next order for a disabled slot; disabled slots use orders from 1000 up.
    /// </summary>
    public int GetNextDisabledVisualOrder() => GetNextDisabledVisualOrder(Connections);

    /// <summary>
    /// Like SaveDefaultToDB but per group: keys carry the owner's Id, e.g. Id 7 gives
    /// "TabGroupConfig.7.GroupName".
    /// </summary>
    public void SaveToDB(DbContext context)
    {
        context.Add(new DBSettingItem(Key(_owner?.Id, "Version"),
            Version.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(Key(_owner?.Id, "GroupName"), GroupName));
        context.Add(new DBSettingItem(Key(_owner?.Id, "HideEmptyTab"), HideEmptyTab.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(Key(_owner?.Id, "SeparateCharts"), SeparateCharts.ToString(CultureInfo.InvariantCulture)));
        context.Add(new DBSettingItem(Key(_owner?.Id, "ChartLocation"), ChartLocation.AsString()));
        context.Add(new DBSettingItem(Key(_owner?.Id, "ChartTimeFrame"), ChartTimeFrame.AsString()));
        context.Add(new DBSettingItem(Key(_owner?.Id, "ClustersTimeFrame"), ClustersTimeFrame.AsString()));
        context.Add(new DBSettingItem(Key(_owner?.Id, "Connections"),
            JsonSerializer.Generic.Utf16.Serialize(Connections)));
        context.Add(new DBSettingItem(Key(_owner?.Id, "IndicatorLayouts"),
            JsonSerializer.Generic.Utf16.Serialize(IndicatorLayouts)));
    }

    /// <summary>
    /// Reads rows written by SaveToDB under the same owner Id. Blank names fall back to
    /// DefaultGroupName, and the enum settings fall back to the current static defaults.
    /// </summary>
    public void LoadFromDB(DbContext context)
    {
        var version = context.Find<DBSettingItem>(Key(_owner?.Id, "Version"));
        double loadVersion = 0;
        if (version != null && double.TryParse(version.Data, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var ver))
            loadVersion = ver;

        var item = context.Find<DBSettingItem>(Key(_owner?.Id, "GroupName"));
        GroupName = item == null || string.IsNullOrWhiteSpace(item.Data) ?
            DefaultGroupName : item.Data;

        item = context.Find<DBSettingItem>(Key(_owner?.Id, "HideEmptyTab"));
        bool value = default;
        // Same fallback rule as the static load: a missing or unparsable value gives true.
        var result = (item == null || !bool.TryParse(item.Data, out value)) | value;
        HideEmptyTab = result;

        item = context.Find<DBSettingItem>(Key(_owner?.Id, "SeparateCharts"));
        result = (item == null || !bool.TryParse(item.Data, out value)) | value;
        SeparateCharts = result;

        item = context.Find<DBSettingItem>(Key(_owner?.Id, "ChartLocation"));
        ChartLocation = item == null ? DefaultChartLocation : item.Data.FromString(DefaultChartLocation);

        item = context.Find<DBSettingItem>(Key(_owner?.Id, "ChartTimeFrame"));
        ChartTimeFrame = item == null ? DefaultChartTimeFrame : item.Data.FromString(DefaultChartTimeFrame);

        item = context.Find<DBSettingItem>(Key(_owner?.Id, "ClustersTimeFrame"));
        ClustersTimeFrame = item == null ? DefaultClustersTimeFrame : item.Data.FromString(DefaultClustersTimeFrame);

        // A missing or blank row gives an empty list; there is no rebuild from exchanges here,
        // unlike the static load.
        item = context.Find<DBSettingItem>(Key(_owner?.Id, "Connections"));
        Connections = item == null || string.IsNullOrWhiteSpace(item.Data) ?
            new List<GroupConnectionRecord>() :
            JsonSerializer.Generic.Utf16.Deserialize<List<GroupConnectionRecord>>(item.Data);

        if (loadVersion == 0)
            ConvertConnectionsListToUnified(Connections);
        LoadLayoutDictFromItem(context.Find<DBSettingItem>(Key(_owner?.Id, "IndicatorLayouts")), IndicatorLayouts);
    }

    /// <summary>
    /// Equality compares the values from GetHashCode, so two configs match when their settings and
    /// enabled connections hash alike.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (this == obj) return true;
        return GetHashCode() == obj?.GetHashCode();
    }

    /// <summary>
    /// Only enabled connections contribute, in list order, so reordering them changes the hash. A
    /// connection adds its ConnectionId when that is set and its provider type otherwise.
    /// IndicatorLayouts are not part of the hash.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new HashCode();
        foreach (var item in Connections)
        {
            if (!item.IsEnabled)
                continue;
            hash.Add(item.SymbolType);
            hash.Add(item.VisualOrder);
            if (item.ConnectionId != null)
                hash.Add(item.ConnectionId);
            else
                hash.Add(item.ExchangeMarketDataProviderType);
        }

        return HashCode.Combine(ChartLocation, ChartTimeFrame, ClustersTimeFrame, GroupName, HideEmptyTab, SeparateCharts, hash.ToHashCode());
    }

    internal TabGroupConfig Clone()
    {
        // The constructor fills the clone from the defaults first; the initializer then overwrites
        // those values with this config's settings and gives it a new list holding the same
        // entries.
        var clone = new TabGroupConfig(null)
        {
            ChartLocation = ChartLocation,
            ChartTimeFrame = ChartTimeFrame,
            ClustersTimeFrame = ClustersTimeFrame,
            GroupName = GroupName,
            HideEmptyTab = HideEmptyTab,
            SeparateCharts = SeparateCharts,
            Connections = new List<GroupConnectionRecord>(Connections),
        };
        // Cleared because the constructor seeded the clone with DefaultIndicatorLayouts.
        clone.IndicatorLayouts.Clear();
        foreach (var kv in IndicatorLayouts)
            clone.IndicatorLayouts[kv.Key] = kv.Value;
        return clone;
    }

    /// <summary>
    /// Copies settings and connections into this instance while keeping its owner; IndicatorLayouts
    /// are left as they are.
    /// </summary>
    internal void CopyFrom(TabGroupConfig source)
    {
        ChartLocation = source.ChartLocation;
        ChartTimeFrame = source.ChartTimeFrame;
        ClustersTimeFrame = source.ClustersTimeFrame;
        GroupName = source.GroupName;
        HideEmptyTab = source.HideEmptyTab;
        SeparateCharts = source.SeparateCharts;
        Connections.Clear();
        Connections.AddRange(source.Connections);
    }

    /// <summary>
    /// Refills target in place so callers keep their dictionary reference. A JSON parse error
    /// leaves target empty rather than partly filled.
    /// </summary>
    private static void LoadLayoutDictFromItem(DBSettingItem item, Dictionary<string, string> target)
    {
        target.Clear();
        if (item == null || string.IsNullOrWhiteSpace(item.Data))
            return;
        try
        {
            var dict = JsonSerializer.Generic.Utf16.Deserialize<Dictionary<string, string>>(item.Data);
            foreach (var kv in dict)
                target[kv.Key] = kv.Value;
        }
        catch (JsonParserException)
        {
            target.Clear();
        }
    }

    /// <summary>
    /// Turns each record from version-0 data into a Future record followed by a Spot record that
    /// share its connection, provider and enabled flag. Enabled records get consecutive visual
    /// orders with chart and DOM checked; e.g. two enabled records give Future 0, Spot 1, Future 2,
    /// Spot 3.
    /// </summary>
    private static void ConvertConnectionsListToUnified(List<GroupConnectionRecord> connections)
    {
        // Snapshot taken before clearing, because the same list is refilled with the converted
        // records.
        var oldConns = connections.ToList();
        connections.Clear();
        int visualOrder = 0;

        foreach (var conn in oldConns)
        {
            var future = new GroupConnectionRecord()
            {
                ConnectionId = conn.ConnectionId,
                ExchangeMarketDataProviderType = conn.ExchangeMarketDataProviderType,
                IsEnabled = conn.IsEnabled,
                SymbolType = SymbolType.Future
            };
            if (future.IsEnabled)
            {
                future.VisualOrder = visualOrder++;
                future.IsChartChecked = true;
                future.IsDomChecked = true;
            }

            var spot = new GroupConnectionRecord()
            {
                ConnectionId = conn.ConnectionId,
                ExchangeMarketDataProviderType = conn.ExchangeMarketDataProviderType,
                IsEnabled = conn.IsEnabled,
                SymbolType = SymbolType.Spot
            };
            if (spot.IsEnabled)
            {
                spot.VisualOrder = visualOrder++;
                spot.IsChartChecked = true;
                spot.IsDomChecked = true;
            }

            connections.Add(future);
            connections.Add(spot);
        }
    }

    /// <summary>
    /// Returns one past the highest order below 999, or 0 when there is none; e.g. orders 0, 1, 4
    /// and 1000 give 5.
    /// </summary>
    private static int GetNextVisualOrder(List<GroupConnectionRecord> connections)
    {
        if (connections.Count == 0)
            return 0;

        var items = connections.Where(item => item.VisualOrder < 999);
        // The nullable projection makes Max return null instead of throwing when no item is below
        // 999.
        var max = items.Max(item => (int?)item.VisualOrder);
        if (!max.HasValue)
            return 0;

        return max.Value + 1;
    }

    /// <summary>
    /// Returns one past the highest order above 999, or 1000 when there is none; e.g. orders 0 and
    /// 1000 give 1001. An order of exactly 999 counts in neither range.
    /// </summary>
    private static int GetNextDisabledVisualOrder(List<GroupConnectionRecord> connections)
    {
        if (connections.Count == 0)
            return 1000;

        var items = connections.Where(item => item.VisualOrder > 999);
        var max = items.Max(item => (int?)item.VisualOrder);
        if (!max.HasValue)
            return 1000;

        return max.Value + 1;
    }

    /// <summary>
    /// Joins the parts with dots after a fixed prefix, e.g. (7, "Connections") gives
    /// "TabGroupConfig.7.Connections"; a null owner Id becomes an empty part, giving
    /// "TabGroupConfig..Connections".
    /// </summary>
    private static string Key(params object[] keys) => $"TabGroupConfig.{string.Join('.', keys)}";

    /// <summary>
    /// Builds DefaultConnections in two passes: first from user exchange connections, then from
    /// public exchange market data providers. The set records each exchange and symbol-type pair
    /// added in the first pass, so the second pass skips those pairs. Every pair must also be in
    /// DefaultConnectionsHashCode. Visual orders are assigned consecutively as records are
    /// appended.
    /// </summary>
    private static void InitializeDefaultConnections()
    {
        var set = new HashSet<int>();

        foreach (var item in TradingCore.ExchangeUserConnectionStorage)
        {
            // Skips exchanges that are disconnected and are neither auto-connecting nor marked
            // favorite.
            if (item.Status == ExchangeStatus.Disconnected && !item.Settings.AutoConnect && !item.Settings.IsFavorite)
                continue;

            var exchType = item.Type.GetBaseExchangeType();
            foreach (var curr in item.GetUserConnections())
            {
                // A connection that is not connected still counts when its exchange auto-connects.
                if (curr.Status != ConnectionStatus.Connected && !item.Settings.AutoConnect)
                    continue;

                // A Unified user connection fills both the Spot and Future slots for its exchange,
                // Spot first.
                var symbolTypes = curr.SymbolType == SymbolType.Unified
                    ? new[] { SymbolType.Spot, SymbolType.Future }
                    : new[] { curr.SymbolType };

                foreach (var symbolType in symbolTypes)
                {
                    var hash = HashCode.Combine(exchType, symbolType);
                    if (set.Contains(hash) || !DefaultConnectionsHashCode.Contains(hash))
                        continue;
                    set.Add(HashCode.Combine(item.Type.GetBaseExchangeType(), symbolType));
                    DefaultConnections.Add(new GroupConnectionRecord()
                    {
                        ConnectionId = item.ID,
                        VisualOrder = GetNextVisualOrder(DefaultConnections),
                        IsEnabled = true,
                        IsChartChecked = true,
                        IsDomChecked = true,
                        SymbolType = symbolType
                    });
                }
            }
        }

        foreach (var item in TradingCore.ExchangeStorage.GetAll())
        {
            // These exchanges are skipped in the public-provider pass.
            if (item.IsBraroro)
                continue;

            var exchType = item.Type;
            // Symbol types are ranked by SLOT_ORDER, so Spot records come before Future ones for
            // each exchange.
            foreach (var symbolType in item.MarketDataProvider.SupportedSymbolType.OrderBy(type => SLOT_ORDER.TryGetValue(type, out var order) ? order : int.MaxValue).ToList())
            {
                var hash = HashCode.Combine(exchType, symbolType);
                if (set.Contains(hash) || !DefaultConnectionsHashCode.Contains(hash))
                    continue;
                // The provider for this symbol type is read through the indexer before the record
                // is added; the result is discarded.
                _ = item.MarketDataProvider[symbolType];
                DefaultConnections.Add(new GroupConnectionRecord()
                {
                    ExchangeMarketDataProviderType = item.Type,
                    VisualOrder = GetNextVisualOrder(DefaultConnections),
                    IsEnabled = true,
                    IsChartChecked = true,
                    IsDomChecked = true,
                    SymbolType = symbolType
                });
            }
        }
    }
}
