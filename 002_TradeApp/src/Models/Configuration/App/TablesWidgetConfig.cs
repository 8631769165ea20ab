/*
 * Keeps the tables widget's settings as static state shared by the whole process, and moves them
 * to and from a layout database as string key/value rows. The static constructor sets startup
 * defaults for the filter lists, the active table and the window geometry. SaveTableSettingsToDB
 * writes one DBSettingItem per setting, keyed "TablesWidgetConfig.<PropertyName>".
 * LoadTableSettingsFromDB looks up each key on its own and falls back to a per-setting default
 * when the row is missing. Most settings also fall back when the stored text does not parse. After
 * loading, filter lists with certain exact lengths get an extra entry inserted at index 1.
 */
using Avalonia;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Tables;
using Braroro.Utils;

namespace TradeApp.Models.Configuration.App;

/// <summary>
/// All members are static, so any code that reads or writes these properties shares one copy. The
/// keys used to store them are built from the property names, so renaming a property orphans the
/// rows already stored under the old name.
/// </summary>
internal static class TablesWidgetConfig
{
    #region PublicFields

    /// <summary>
    /// Both the constructor and the load fallback set this to FinResults.
    /// </summary>
    public static TableType ActiveTable { get; set; }

    /// <summary>
    /// Used by the constructor, and by the load path when the width row is missing or does not
    /// parse.
    /// </summary>
    internal const double DefaultTablesWidth = 710;
    internal const double DefaultTablesHeight = 400;

    /// <summary>
    /// The static constructor does not set the sorting column indexes, so they are 0 until a load
    /// runs. The load then falls back to -1 for every table except deals, which falls back to
    /// DefaultDealsSortedColumnIndex.
    /// </summary>
    public static int OrdersTableSortingColumnIndex { get; set; }
    public static int PositionsTableSortingColumnIndex { get; set; }
    public static int AccountsTableSortingColumnIndex { get; set; }
    public static int FinResultsTableSortingColumnIndex { get; set; }
    /// <summary>
    /// Read only by the load fallback for DealsTableSortingColumnIndex; the static constructor
    /// leaves that property at 0.
    /// </summary>
    internal const int DefaultDealsSortedColumnIndex = 4;
    public static int DealsTableSortingColumnIndex { get; set; }

    /// <summary>
    /// Until a load runs, the sort modes hold the enum's zero value. The load falls back to None
    /// for every table except deals.
    /// </summary>
    public static ListSortDirectionEnum OrdersTableSortingMode { get; set; }
    public static ListSortDirectionEnum PositionsTableSortingMode { get; set; }
    public static ListSortDirectionEnum AccountsTableSortingMode { get; set; }
    public static ListSortDirectionEnum FinResultsTableSortingMode { get; set; }
    /// <summary>
    /// The deals load fallback writes ListSortDirectionEnum.Descending directly rather than reading
    /// this constant, so changing this value alone does not change what a load produces.
    /// </summary>
    internal const ListSortDirectionEnum DefaultDealsSortDirection = ListSortDirectionEnum.Descending;
    public static ListSortDirectionEnum DealsTableSortingMode { get; set; }

    /// <summary>
    /// These flags are read back with Boolean.Parse, which throws FormatException on text other
    /// than "True" or "False" (any casing). The equity flags below use TryParse instead. The
    /// accounts table has no filtered flag.
    /// </summary>
    public static Boolean IsOrdersTableFiltered { get; set; }
    public static Boolean IsPositionsTableFiltered { get; set; }
    public static Boolean IsFinResultsTableFiltered { get; set; }
    public static Boolean IsDealsTableFiltered { get; set; }

    /// <summary>
    /// A load replaces each list with a new instance, so any reference taken to the old list no
    /// longer reflects the configuration afterwards. The accounts table has no filter list.
    /// </summary>
    public static List<DataGridFilterInfo> OrdersTableFilters { get; set; }
    public static List<DataGridFilterInfo> PositionsTableFilters { get; set; }
    public static List<DataGridFilterInfo> FinResultsTableFilters { get; set; }
    public static List<DataGridFilterInfo> DealsTableFilters { get; set; }

    /// <summary>
    /// Width and height are stored in invariant culture, so a value such as 710.5 round-trips the
    /// same under any locale.
    /// </summary>
    public static Double TablesWidth { get; set; }
    public static Double TablesHeight { get; set; }
    /// <summary>
    /// Stored with PixelPoint.ToString and read back with PixelPoint.Parse. The only fallback is an
    /// empty point, used when the row is missing.
    /// </summary>
    public static PixelPoint TablesPosition { get; set; }
    public static Boolean IsOpened { get; set; }
    public static Avalonia.Controls.WindowState TablesState { get; set; }

    /// <summary>
    /// The static constructor sets none of the equity settings, so before a load the ID set is null
    /// and the visibility flags are false. After a load, a missing row leaves the ID set null and
    /// the flags true.
    /// </summary>
    public static SymbolFilterType EquityTableSymbolFilterType { get; set; }
    public static DateFilterType EquityTableDateFilterType { get; set; }
    public static HashSet<Guid> EquityTableSelectedUserConnectionsIds { get; set; }
    public static Boolean EquityTableIsGrossPnlVisible { get; set; }
    public static Boolean EquityTableIsNetPnLVisible { get; set; }
    public static Boolean EquityTableIsFeeVisible { get; set; }
    public static Boolean EquityTableIsLegendVisible { get; set; }
    #endregion


    #region Constructor

    /// <summary>
    /// Runs once, before the first access to any member. It fixes the defaults that apply if no
    /// load ever happens; every member it does not assign keeps its CLR default value.
    /// </summary>
    static TablesWidgetConfig()
    {
        OrdersTableFilters = new(5);
        PositionsTableFilters = new(5);
        FinResultsTableFilters = new(5);
        DealsTableFilters = new(5);

        ActiveTable = TableType.FinResults;

        TablesWidth = DefaultTablesWidth;
        TablesHeight = DefaultTablesHeight;
        TablesPosition = new();
    }

    #endregion


    #region Methods

    /// <summary>
    /// Writes every setting as one row, formatting numbers with the invariant culture and booleans
    /// as "True" or "False". These are the forms the load path parses back. The method only adds
    /// the rows to the context; it does not call SaveChanges itself.
    /// </summary>
    internal static void SaveTableSettingsToDB(LayoutDBContext context)
    {
        context.AddRange(
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(ActiveTable)}", ActiveTable.AsString()),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(TablesWidth)}", TablesWidth.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(TablesHeight)}", TablesHeight.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(TablesPosition)}", TablesPosition.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(IsOpened)}", IsOpened.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(TablesState)}", TablesState.AsString()),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(IsOrdersTableFiltered)}", IsOrdersTableFiltered.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(OrdersTableSortingColumnIndex)}", OrdersTableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(OrdersTableSortingMode)}", OrdersTableSortingMode.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(OrdersTableFilters)}", DBSettingItemBase.ToString(OrdersTableFilters)),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(IsPositionsTableFiltered)}", IsPositionsTableFiltered.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(PositionsTableSortingColumnIndex)}", PositionsTableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(PositionsTableSortingMode)}", PositionsTableSortingMode.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(PositionsTableFilters)}", DBSettingItemBase.ToString(PositionsTableFilters)),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(AccountsTableSortingColumnIndex)}", AccountsTableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(AccountsTableSortingMode)}", AccountsTableSortingMode.AsString()),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(IsFinResultsTableFiltered)}", IsFinResultsTableFiltered.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(FinResultsTableSortingColumnIndex)}", FinResultsTableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(FinResultsTableSortingMode)}", FinResultsTableSortingMode.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(FinResultsTableFilters)}", DBSettingItemBase.ToString(FinResultsTableFilters)),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(IsDealsTableFiltered)}", IsDealsTableFiltered.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(DealsTableSortingColumnIndex)}", DealsTableSortingColumnIndex.ToString(CultureInfo.InvariantCulture)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(DealsTableSortingMode)}", DealsTableSortingMode.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(DealsTableFilters)}", DBSettingItemBase.ToString(DealsTableFilters)),

            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableSymbolFilterType)}", EquityTableSymbolFilterType.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableDateFilterType)}", EquityTableDateFilterType.AsString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableSelectedUserConnectionsIds)}", DBSettingItemBase.ToString(EquityTableSelectedUserConnectionsIds)),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableIsGrossPnlVisible)}", EquityTableIsGrossPnlVisible.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableIsNetPnLVisible)}", EquityTableIsNetPnLVisible.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableIsFeeVisible)}", EquityTableIsFeeVisible.ToString()),
            new DBSettingItem($"{nameof(TablesWidgetConfig)}.{nameof(EquityTableIsLegendVisible)}", EquityTableIsLegendVisible.ToString()));
    }

    /// <summary>
    /// Each setting is looked up by its own key through Find, so a missing or bad row affects only
    /// that one setting. All later settings still load normally.
    /// TryUpdateTradesTableFiltersVisibility runs last because it works on the filter lists loaded
    /// just before it.
    /// </summary>
    internal static void LoadTableSettingsFromDB(LayoutDBContext context)
    {
        DBSettingItem? dbSetting;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(ActiveTable)));
        // FromString is given FinResults as its fallback, so FinResults also comes back when the
        // stored text is present but is not a known name.
        ActiveTable = dbSetting is not null ? dbSetting.Data.FromString<TableType>(TableType.FinResults) : TableType.FinResults;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(TablesWidth)));
        // For example, a missing row or the text "abc" gives DefaultTablesWidth, 710, while
        // "820.5" gives 820.5.
        TablesWidth = dbSetting is not null && Double.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Double tablesWidth) ? tablesWidth : DefaultTablesWidth;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(TablesHeight)));
        TablesHeight = dbSetting is not null && Double.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Double tablesHeight) ? tablesHeight : DefaultTablesHeight;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(TablesPosition)));
        // Unlike the numeric settings, there is no TryParse guard here; the only fallback is the
        // empty point used when the row is missing.
        TablesPosition = dbSetting is not null ? PixelPoint.Parse(dbSetting.Data) : new();
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(IsOpened)));
        // The && short-circuits, so a missing row yields false without calling Parse.
        IsOpened = dbSetting is not null && Boolean.Parse(dbSetting.Data);
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(TablesState)));
        TablesState = dbSetting is not null ? dbSetting.Data.FromString<Avalonia.Controls.WindowState>(Avalonia.Controls.WindowState.Normal) : Avalonia.Controls.WindowState.Normal;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(IsOrdersTableFiltered)));
        IsOrdersTableFiltered = dbSetting is not null && Boolean.Parse(dbSetting.Data);
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(OrdersTableSortingColumnIndex)));
        // For example, a stored "3" restores column 3, while a missing row or "x" gives -1. Deals
        // differs and falls back to 4.
        OrdersTableSortingColumnIndex = dbSetting is not null && Int32.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Int32 ordersTableSortingColumnIndex) ? ordersTableSortingColumnIndex : -1;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(OrdersTableSortingMode)));
        OrdersTableSortingMode = dbSetting is not null ? dbSetting.Data.FromString<ListSortDirectionEnum>(ListSortDirectionEnum.None) : ListSortDirectionEnum.None;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(OrdersTableFilters)));
        // The fallback is a new empty list with capacity 5. Its count is 0, so the count checks in
        // TryUpdateTradesTableFiltersVisibility never insert into it.
        OrdersTableFilters = dbSetting is not null ? DataGridFilterInfo.FromListString(dbSetting.Data) : new(5);

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(IsPositionsTableFiltered)));
        IsPositionsTableFiltered = dbSetting is not null && Boolean.Parse(dbSetting.Data);
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(PositionsTableSortingColumnIndex)));
        PositionsTableSortingColumnIndex = dbSetting is not null && Int32.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Int32 positionsTableSortingColumnIndex) ? positionsTableSortingColumnIndex : -1;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(PositionsTableSortingMode)));
        PositionsTableSortingMode = dbSetting is not null ? dbSetting.Data.FromString<ListSortDirectionEnum>(ListSortDirectionEnum.None) : ListSortDirectionEnum.None;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(PositionsTableFilters)));
        PositionsTableFilters = dbSetting is not null ? DataGridFilterInfo.FromListString(dbSetting.Data) : new(5);

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(AccountsTableSortingColumnIndex)));
        AccountsTableSortingColumnIndex = dbSetting is not null && Int32.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Int32 accountsTableSortingColumnIndex) ? accountsTableSortingColumnIndex : -1;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(AccountsTableSortingMode)));
        AccountsTableSortingMode = dbSetting is not null ? dbSetting.Data.FromString<ListSortDirectionEnum>(ListSortDirectionEnum.None) : ListSortDirectionEnum.None;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(IsFinResultsTableFiltered)));
        IsFinResultsTableFiltered = dbSetting is not null && Boolean.Parse(dbSetting.Data);
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(FinResultsTableSortingColumnIndex)));
        FinResultsTableSortingColumnIndex = dbSetting is not null && Int32.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Int32 finResultsTableSortingColumnIndex) ? finResultsTableSortingColumnIndex : -1;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(FinResultsTableSortingMode)));
        FinResultsTableSortingMode = dbSetting is not null ? dbSetting.Data.FromString<ListSortDirectionEnum>(ListSortDirectionEnum.None) : ListSortDirectionEnum.None;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(FinResultsTableFilters)));
        FinResultsTableFilters = dbSetting is not null ? DataGridFilterInfo.FromListString(dbSetting.Data) : new(5);

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(IsDealsTableFiltered)));
        IsDealsTableFiltered = dbSetting is not null && Boolean.Parse(dbSetting.Data);
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(DealsTableSortingColumnIndex)));
        // Deals alone falls back to the constant 4 rather than -1.
        DealsTableSortingColumnIndex = dbSetting is not null && Int32.TryParse(dbSetting.Data, CultureInfo.InvariantCulture, out Int32 dealsTableSortingColumnIndex) ? dealsTableSortingColumnIndex : DefaultDealsSortedColumnIndex;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(DealsTableSortingMode)));
        // Deals alone falls back to Descending rather than None.
        DealsTableSortingMode = dbSetting is not null ? dbSetting.Data.FromString<ListSortDirectionEnum>(ListSortDirectionEnum.Descending) : ListSortDirectionEnum.Descending;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(DealsTableFilters)));
        DealsTableFilters = dbSetting is not null ? DataGridFilterInfo.FromListString(dbSetting.Data) : new(5);

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableSymbolFilterType)));
        EquityTableSymbolFilterType = dbSetting is not null ? dbSetting.Data.FromString<SymbolFilterType>(SymbolFilterType.All) : SymbolFilterType.All;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableDateFilterType)));
        EquityTableDateFilterType = dbSetting is not null ? dbSetting.Data.FromString<DateFilterType>(DateFilterType.Today) : DateFilterType.Today;
        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableSelectedUserConnectionsIds)));
        // Both a missing row and an empty or whitespace-only value give null rather than an empty
        // set, so code reading this property must handle null.
        EquityTableSelectedUserConnectionsIds = dbSetting is not null && !String.IsNullOrWhiteSpace(dbSetting.Data) ? dbSetting.FromStringToHashGuid() : null;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableIsGrossPnlVisible)));
        // The result is false only when the row exists and parses as false. Traced: a missing row
        // gives true; "abc" fails TryParse, so the negation gives true; "False" parses, so the
        // result is the parsed value, false.
        EquityTableIsGrossPnlVisible = dbSetting is null || !Boolean.TryParse(dbSetting.Data, out Boolean isGrossPnlVisible) || isGrossPnlVisible;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableIsNetPnLVisible)));
        EquityTableIsNetPnLVisible = dbSetting is null || !Boolean.TryParse(dbSetting.Data, out Boolean isNetPnLVisible) || isNetPnLVisible;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableIsFeeVisible)));
        EquityTableIsFeeVisible = dbSetting is null || !Boolean.TryParse(dbSetting.Data, out Boolean isFeeVisible) || isFeeVisible;

        dbSetting = context.Find<DBSettingItem>(GetSettingName(nameof(EquityTableIsLegendVisible)));
        EquityTableIsLegendVisible = dbSetting is null || !Boolean.TryParse(dbSetting.Data, out Boolean isLegendVisible) || isLegendVisible;

        // Works on the lists that were just assigned, including lists parsed from stored rows.
        TryUpdateTradesTableFiltersVisibility();
    }
    #endregion


    #region PrivateFields
    /// <summary>
    /// Has the same value as the nameof(TablesWidgetConfig) prefix used in SaveTableSettingsToDB,
    /// so keys built here match the keys written there.
    /// </summary>
    private const String ConfigName = nameof(TablesWidgetConfig);
    #endregion


    #region PrivateMethods

    /// <summary>
    /// Uses only the first argument; any further ones are ignored. Calling it with no arguments
    /// throws IndexOutOfRangeException. For example, nameof(TablesWidth) gives
    /// "TablesWidgetConfig.TablesWidth".
    /// </summary>
    private static String GetSettingName(params Object[] properties)
    {
        return $"{ConfigName}.{properties[0]}";
    }

    /// <summary>
    /// Each check triggers only on one exact count. It inserts a filter with a null value and type
    /// Equal at index 1, shifting the later entries one place right. For example, a FinResults list
    /// of 7 becomes 8, and its old entry at index 1 moves to index 2. Once a list has grown, its
    /// count no longer matches, so another call does not insert a second entry.
    /// </summary>
    private static void TryUpdateTradesTableFiltersVisibility()
    {
        if (FinResultsTableFilters.Count == 7)
        {
            FinResultsTableFilters.Insert(1, new(null, DataGridColumnNumericFilterType.Equal));
        }

        if (DealsTableFilters.Count == 11)
        {
            DealsTableFilters.Insert(1, new(null, DataGridColumnNumericFilterType.Equal));
        }

        if (OrdersTableFilters.Count == 8)
        {
            OrdersTableFilters.Insert(1, new(null, DataGridColumnNumericFilterType.Equal));
        }

        if (PositionsTableFilters.Count == 5)
        {
            PositionsTableFilters.Insert(1, new(null, DataGridColumnNumericFilterType.Equal));
        }
    }

    #endregion
}
