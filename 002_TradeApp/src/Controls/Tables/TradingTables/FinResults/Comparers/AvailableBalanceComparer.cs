/*
 * Orders financial result records by available balance through the shared nullable decimal
 * comparison.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.FinResults.Comparers;

internal sealed class AvailableBalanceComparer : IComparer
{
    public int Compare(object? x, object? y)
    {
        // A null or non-record argument is passed on as a null balance.
        return NullableDecimalComparer.CompareDecimals((x as FinancialResultRecord)?.AvailableBalance, (y as FinancialResultRecord)?.AvailableBalance);
    }
}
