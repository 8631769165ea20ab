/*
 * Sorts order rows by quantity through the shared nullable-decimal comparer; a value that is not
 * an OrderRecord passes a null quantity.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders.Comparers;

internal sealed class QuantityComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return NullableDecimalComparer.CompareDecimals((x as OrderRecord)?.Quantity, (y as OrderRecord)?.Quantity);
    }
}
