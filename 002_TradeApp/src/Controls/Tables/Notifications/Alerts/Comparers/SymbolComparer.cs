/*
 * Orders alert rows by SymbolName, ignoring case. A missing record, meaning null or not
 * BaseAlertRecord, ranks below a present one.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class SymbolComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as BaseAlertRecord;
            var b = y as BaseAlertRecord;

            if ( a == null && b == null )
            {
                return 0;
            }

            if ( a != null && b == null )
            {
                return 1;
            }

            // Both-null and only-b-null have already returned, so reaching here with a null a
            // means only a is missing.
            if ( a == null )
            {
                return -1;
            }

            // OrdinalIgnoreCase makes "aapl" and "AAPL" equal. Null names inside present records
            // rank below any name.
            return Math.Sign(
                String.Compare(
                    a.SymbolName,
                    b.SymbolName,
                    StringComparison.OrdinalIgnoreCase));
        }
    }
}
