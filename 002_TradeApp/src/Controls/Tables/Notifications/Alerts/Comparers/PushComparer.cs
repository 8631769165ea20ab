/*
 * Orders active alert rows so that rows with push come first. Rows with the same push state are
 * then ordered by Date, and IsDescending sets the direction of that date order.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class PushComparer : IComparer
    {
        public bool IsDescending { get; set; }

        public int Compare(
            object x,
            object y)
        {
            var first = x as ActiveAlertRecord;
            var second = y as ActiveAlertRecord;

            // The arguments are swapped, so first having push and second lacking it gives
            // false.CompareTo(true) = -1. A missing record counts as having no push.
            var pushCompareResult = (second?.HasPush ?? false).CompareTo(first?.HasPush ?? false);

            if ( pushCompareResult != 0 )
            {
                return pushCompareResult;
            }

            var dateCompareResult = NullableDateTimeComparer.CompareDateTime(first?.Date, second?.Date, true);

            // The push order does not depend on IsDescending. When IsDescending is false, which is
            // the default, the date result is negated.
            return IsDescending ? dateCompareResult : -dateCompareResult;
        }
    }
}
