/*
 * Orders team alert rows by UserUid with case-sensitive ordinal comparison, clamped to -1, 0 or 1.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class UserUidComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as TeamAlertRecord;
            var b = y as TeamAlertRecord;

            // Null records or ids become null strings, which String.Compare ranks below any text.
            var result = String.Compare(
                a?.UserUid,
                b?.UserUid,
                StringComparison.Ordinal);

            return Math.Sign(result);
        }


    }
}
