/*
 * Sorts order rows by stop price through the shared nullable-decimal comparer; a value that is not
 * an OrderRecord passes a null stop price.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.TradingTables;

namespace TradeApp.Controls.Tables.TradingTables.Orders.Comparers;

internal sealed class StopPriceComparer : IComparer
{
    public int Compare(object x, object y)
    {
        return NullableDecimalComparer.CompareDecimals((x as OrderRecord)?.StopPrice, (y as OrderRecord)?.StopPrice);
    }
}
