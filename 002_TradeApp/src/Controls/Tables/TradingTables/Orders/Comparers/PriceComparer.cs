/*
 * Sorts order rows by price through the shared nullable-decimal comparer; a value that is not an
 * OrderRecord passes a null price.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders.Comparers;

internal sealed class PriceComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return NullableDecimalComparer.CompareDecimals((x as OrderRecord)?.Price, (y as OrderRecord)?.Price);
    }
}
