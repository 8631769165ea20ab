/*
 * Orders financial result records by locked balance through the shared nullable decimal
 * comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class LockedBalanceComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A null or non-record argument is passed on as a null balance.
        return NullableDecimalComparer.CompareDecimals((x as FinancialResultRecord)?.LockedBalance, (y as FinancialResultRecord)?.LockedBalance);
    }
}
