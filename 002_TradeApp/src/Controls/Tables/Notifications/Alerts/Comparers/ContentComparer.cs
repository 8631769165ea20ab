/*
 * Orders team alert rows by their Content text with a case-sensitive ordinal comparison, clamped
 * to -1, 0 or 1 by Math.Sign.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class ContentComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as TeamAlertRecord;
            var b = y as TeamAlertRecord;

            // Arguments that are null or not TeamAlertRecord pass a null string, which
            // String.Compare ranks below any text.
            var result = String.Compare(
                a?.Content,
                b?.Content,
                StringComparison.Ordinal);


            return Math.Sign(result);
        }


    }
}
