/*
 * Orders financial result records by their FinRes value through the shared nullable decimal
 * comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class FinResComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A null or non-record argument becomes a null value here.
        return NullableDecimalComparer.CompareDecimals((x as FinancialResultRecord)?.FinRes, (y as FinancialResultRecord)?.FinRes);
    }
}
