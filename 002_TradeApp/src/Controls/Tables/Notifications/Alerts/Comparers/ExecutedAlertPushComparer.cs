/*
 * Orders executed alert rows by their push flag. bool.CompareTo puts false below true, so rows
 * without push compare below rows with push, and null or other types count as false.
 */
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class ExecutedAlertPushComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as ExecutedAlertRecord;

            var hasLeftPush = a is { HasPush: true };

            var b = y as ExecutedAlertRecord;

            var hasRightPush = b is { HasPush: true };

            return hasLeftPush.CompareTo(hasRightPush);
        }
    }
}
