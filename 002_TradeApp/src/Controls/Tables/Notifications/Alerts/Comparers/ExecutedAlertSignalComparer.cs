/*
 * Orders executed alert rows by AlertSignal with case-sensitive ordinal comparison, returning only
 * -1, 0 or 1.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class ExecutedAlertSignalComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as ExecutedAlertRecord;
            var b = y as ExecutedAlertRecord;

            // A null record or null signal becomes a null string, which String.Compare ranks below
            // any text.
            var result = String.Compare(
                a?.AlertSignal,
                b?.AlertSignal,
                StringComparison.Ordinal);

            return Math.Sign(result);
        }


    }
}
