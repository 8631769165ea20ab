/*
 * Orders level alert rows by AlertSource. A missing record, meaning null or not
 * BaseLevelAlertRecord, ranks below a present one, and two missing records are equal.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class SourceComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as BaseLevelAlertRecord;
            var b = y as BaseLevelAlertRecord;

            if ( a == null && b == null )
            {
                return 0;
            }

            if ( a != null && b == null )
            {
                return 1;
            }

            // At this point b is null only if a is too, and both-null has already returned, so a
            // null a here means b is present.
            if ( a == null)
            {
                return -1;
            }

            // Math.Sign clamps the CompareTo result to -1, 0 or 1.
            return Math.Sign(a.AlertSource.CompareTo(b.AlertSource));
        }
    }
}
