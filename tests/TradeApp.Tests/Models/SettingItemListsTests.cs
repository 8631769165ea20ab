/*
 * Writes arrays with DBSettingItemBase.ToString and reads them back through DBSettingItem's
 * parsers and DataGridFilterInfo.FromListString. The tests check that order and values survive,
 * and that entries which cannot be read fall back to the defaults passed in.
 */
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.App.Enums;
using TradeApp.Models.Tables;

namespace TradeApp.Tests.Models;

/// <summary>
/// Lists kept in one settings row (';'-separated), as the general and table settings save them.
/// </summary>
public sealed class SettingItemListsTests
{
    [Fact]
    public void ListsReadBackWhatWasWritten()
    {
        var row = new DBSettingItem("General.Volumes", DBSettingItemBase.ToString(new[] { 0.5m, 1200m, 2.25m }));

        // The default of 7 is ignored here because every entry parses.
        Assert.Equal([0.5m, 1200m, 2.25m], row.FromStringToValues(7m));
        Assert.Equal(
            [ProfitDisplayType.Percent, ProfitDisplayType.Points],
            new DBSettingItem("k", DBSettingItemBase.ToString(new[] { ProfitDisplayType.Percent, ProfitDisplayType.Points })).FromStringToHashEnum(ProfitDisplayType.Money));
    }

    [Fact]
    public void UnreadableEntriesAreSkippedAndAnEmptyListGivesTheDefaults()
    {
        // A decimal comma is read as a point; entries that do not parse are dropped.
        Assert.Equal([1.5m, 2m], new DBSettingItem("k", "1,5; x ;2").FromStringToValues(7m));
        // No entry parses, so the result is exactly the defaults given, 7 then 8, in that order.
        Assert.Equal([7m, 8m], new DBSettingItem("k", "x;y").FromStringToValues(7m, 8m));
        Assert.Equal([ProfitDisplayType.Money], new DBSettingItem("k", string.Empty).FromStringToHashEnum(ProfitDisplayType.Money));
    }

    [Fact]
    public void TableFiltersReadBackFromTheirRow()
    {
        // The blank middle filter checks that an empty text keeps its slot in the list instead of
        // being dropped.
        DataGridFilterInfo[] filters =
        [
            new("BTC", DataGridColumnNumericFilterType.Equal),
            new(string.Empty, DataGridColumnNumericFilterType.MoreOrEqual),
            new("0.5", DataGridColumnNumericFilterType.LessOrEqual),
        ];

        Assert.Equal(filters, DataGridFilterInfo.FromListString(DBSettingItemBase.ToString(filters)));
    }
}
