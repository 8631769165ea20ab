/*
 * Orders financial result records by fee using the shared nullable decimal comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class FeeComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A null or non-record argument passes a null fee on.
        return NullableDecimalComparer.CompareDecimals((x as FinancialResultRecord)?.Fee, (y as FinancialResultRecord)?.Fee);
    }
}
