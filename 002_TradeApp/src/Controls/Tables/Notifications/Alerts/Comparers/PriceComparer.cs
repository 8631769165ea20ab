/*
 * Orders level alert rows by Price through the shared nullable decimal comparer. Arguments that
 * are null or not BaseLevelAlertRecord pass a null price.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class PriceComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as BaseLevelAlertRecord;
            var b = y as BaseLevelAlertRecord;

            return NullableDecimalComparer.CompareDecimals(a?.Price, b?.Price);
        }
    }
}
