/*
 * Orders alert rows by Date through the shared nullable date comparer. Any argument that is null
 * or not a BaseAlertRecord passes a null date.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class DateComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as BaseAlertRecord;
            var b = y as BaseAlertRecord;

            return NullableDateTimeComparer.CompareDateTime(a?.Date, b?.Date, true);
        }
    }
}
