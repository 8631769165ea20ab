/*
 * Orders team alert rows by TeamTitle with case-sensitive ordinal comparison, clamped to -1, 0 or
 * 1.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class TeamComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as TeamAlertRecord;
            var b = y as TeamAlertRecord;

            // A null record or title passes a null string, which String.Compare ranks below any
            // text.
            var result = String.Compare(
                a?.TeamTitle,
                b?.TeamTitle,
                StringComparison.Ordinal);


            return Math.Sign(result);
        }
    }
}
