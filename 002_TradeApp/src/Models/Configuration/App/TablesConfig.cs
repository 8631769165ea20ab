/*
 * Keeps the trading tables' settings and moves them to and from two databases. The scalar options
 * are the finance results date filter, the deals clear date, the listing notification choices and
 * the instrument ids. They go to the layout context as key/value rows named
 * "TablesConfig.<property>", after the widget settings that TablesWidgetConfig handles. Per-table
 * column layouts go to the app config context as one row per column. Loading column layouts clears
 * the in-memory map, then appends a symbol type column to older saved layouts. Changing the
 * notify-all flag raises OnSettingsChanged.
 */
using Avalonia.Collections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Tables.TradingTables;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App;

internal sealed class TablesConfig
{
    #region Опции уведомлений
    private bool _notifyAllListings;
    #endregion

    #region Опции таблиц
    /// <summary>
    /// Column settings keyed first by table type, then by column name; after initialization the map
    /// itself is kept and LoadFromDB only clears and refills it.
    /// </summary>
    private readonly AvaloniaDictionary<TableType, AvaloniaDictionary<string, TableColumnInfo>> _columnsInfo;
    #endregion

    public TablesConfig()
    {
        // The collections start empty so the properties can be used before anything is loaded.
        ListingNotificationOffset = [];
        ListingInstrumentIds = [];
        ColumnsInfo = [];
    }

    public event Action OnSettingsChanged;
    public AvaloniaDictionary<TableType, AvaloniaDictionary<string, TableColumnInfo>> ColumnsInfo
    {
        get => _columnsInfo;
        init => _columnsInfo = value;
    }

    public DateFilterType FinResultsDateFilterType { get; set; }
    public DateTime? DealsClearBeforeDate { get; set; }

    public bool IsNotifyAllListings
    {
        get => _notifyAllListings;
        set
        {
            // Only a real change stores the value and raises OnSettingsChanged, so setting the
            // same value again notifies nobody.
            if (_notifyAllListings == value)
                return;
            _notifyAllListings = value;
            OnSettingsChanged?.Invoke();
        }
    }
    public HashSet<ListingNotificationOffset> ListingNotificationOffset { get; set; }
    public HashSet<long> ListingInstrumentIds { get; set; }

    public void SaveTableSettingsToDB(LayoutDBContext layoutContext)
    {
        TablesWidgetConfig.SaveTableSettingsToDB(layoutContext);

        // Each key comes from Key, e.g. "TablesConfig.DealsClearBeforeDate". A missing clear date
        // is stored as an empty string, which loading reads back as null.
        layoutContext.AddRange(new DBSettingItem[]
        {
            new(Key(nameof(FinResultsDateFilterType)), FinResultsDateFilterType.AsString()),
            new(Key(nameof(DealsClearBeforeDate)), DealsClearBeforeDate == null ? string.Empty : DealsClearBeforeDate.Value.ToString(CultureInfo.InvariantCulture)),
            new(Key(nameof(IsNotifyAllListings)), IsNotifyAllListings.ToString()),
            new(Key(nameof(ListingNotificationOffset)), DBSettingItem.ToString(ListingNotificationOffset)),
            new(Key(nameof(ListingInstrumentIds)), DBSettingItem.ToString(ListingInstrumentIds))
        });
    }

    public void LoadTableSettinggsFromDB(LayoutDBContext layoutContext)
    {
        TablesWidgetConfig.LoadTableSettingsFromDB(layoutContext);
        DBSettingItem item;
        item = layoutContext.Find<DBSettingItem>(Key(nameof(FinResultsDateFilterType)));
        // A missing row gives Today, which is also the fallback handed to FromString.
        FinResultsDateFilterType = item == null ? DateFilterType.Today : item.Data.FromString(DateFilterType.Today);
        item = layoutContext.Find<DBSettingItem>(Key(nameof(DealsClearBeforeDate)));

        // Empty, whitespace or unparsable text all give null; parsing uses the invariant culture
        // the date was written with.
        if (!string.IsNullOrWhiteSpace(item?.Data) &&
            DateTime.TryParse(item.Data, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            DealsClearBeforeDate = value;
        }
        else
        {
            DealsClearBeforeDate = null;
        }

        item = layoutContext.Find<DBSettingItem>(Key(nameof(IsNotifyAllListings)));
        // A missing row turns notify-all on. A present row must hold text that bool.Parse accepts,
        // such as "True", or loading throws. The setter may raise OnSettingsChanged here.
        IsNotifyAllListings = item == null || bool.Parse(item.Data);
        item = layoutContext.Find<DBSettingItem>(Key(nameof(ListingNotificationOffset)));
        // With no saved entry, the offsets are the notification settings' listing time frames (on a
        // first start: on listing), as their page shows them; each side's toggles keep the two alike.
        ListingNotificationOffset = item == null
            ? Core.ProgramCore.ConfigManager.Notifications.ListingNotificationTimeFrames.Select(NotificationConfig.ToListingNotificationOffset).ToHashSet()
            : item.FromStringToHashEnum<ListingNotificationOffset>();
        item = layoutContext.Find<DBSettingItem>(Key(nameof(ListingInstrumentIds)));

        if (string.IsNullOrWhiteSpace(item?.Data))
        {
            ListingInstrumentIds = [];
        }
        else
        {
            // Entries are split on ';' and any entry that is not a valid long is dropped, so
            // "12;abc;;7;12" yields {12, 7}.
            ListingInstrumentIds = item.Data
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (long?)(long.TryParse(s, CultureInfo.InvariantCulture, out var value) ? value : null))
                .Where(v => v != null)
                .Select(v => v.GetValueOrDefault())
                .ToHashSet();
        }
    }

    public void LoadFromDB(Microsoft.EntityFrameworkCore.DbContext context)
    {
        if (context is not AppConfigDBContext appConfigDBContext)
            return;
        // Rows are regrouped into the emptied map: the first row for a table type creates its
        // inner dictionary, and later rows add columns to it by name.
        _columnsInfo.Clear();

        foreach (var item in appConfigDBContext.TablesConfig)
        {
            if (!_columnsInfo.TryGetValue(item.TableType, out var info))
            {
                info = [];
                _columnsInfo.Add(item.TableType, info);
            }

            info.Add(item.Name, item.GetSource());
        }

        // Runs after the map is filled, so that older layouts can gain the symbol type column.
        FixColumnsInfo();
    }

    public void SaveToDB(Microsoft.EntityFrameworkCore.DbContext context)
    {
        if (context is not AppConfigDBContext appConfigDBContext)
            return;

        foreach (var pair in _columnsInfo)
        {
            foreach (var item in pair.Value)
            {
                // One row is added per column; rows already in the context are not removed here.
                appConfigDBContext.TablesConfig.Add(new(pair.Key, item.Value));
            }
        }
    }

    /// <summary>
    /// Only the first argument is used, so a call with no arguments fails on the index.
    /// </summary>
    private static string Key(params object[] properties)
        => $"{nameof(TablesConfig)}.{properties[0]}";

    /// <summary>
    /// Works on the column map of ConfigManager.Tables, not on the instance it is called from. A
    /// table whose column count equals the listed number (7 finance results, 11 deals, 8 orders, 5
    /// positions) gets a visible SymbolTypeTitle column of width 30. After that its count is one
    /// higher, so the next load leaves it alone.
    /// </summary>
    private static void FixColumnsInfo()
    {
        if (Core.ProgramCore.ConfigManager.Tables.ColumnsInfo.TryGetValue(TableType.FinResults, out var finDictionary) && finDictionary.Count == 7)
        {
            finDictionary.Add(nameof(FinancialResultRecord.SymbolTypeTitle), new(nameof(FinancialResultRecord.SymbolTypeTitle), 1) { IsVisible = true, Width = 30 });
        }

        if (Core.ProgramCore.ConfigManager.Tables.ColumnsInfo.TryGetValue(TableType.Deals, out var dealDictionary) && dealDictionary.Count == 11)
        {
            dealDictionary.Add(nameof(DealRecord.SymbolTypeTitle), new(nameof(DealRecord.SymbolTypeTitle), 1) { IsVisible = true, Width = 30 });
        }

        if (Core.ProgramCore.ConfigManager.Tables.ColumnsInfo.TryGetValue(TableType.Orders, out var orderDictionary) && orderDictionary.Count == 8)
        {
            orderDictionary.Add(nameof(OrderRecord.SymbolTypeTitle), new(nameof(OrderRecord.SymbolTypeTitle), 1) { IsVisible = true, Width = 30 });
        }

        if (Core.ProgramCore.ConfigManager.Tables.ColumnsInfo.TryGetValue(TableType.Positions, out var positionDictionary) && positionDictionary.Count == 5)
        {
            positionDictionary.Add(nameof(PositionRecord.SymbolTypeTitle), new(nameof(PositionRecord.SymbolTypeTitle), 1) { IsVisible = true, Width = 30 });
        }
    }
}
