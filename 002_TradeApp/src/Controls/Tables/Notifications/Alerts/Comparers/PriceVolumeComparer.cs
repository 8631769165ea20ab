/*
 * Orders team alert rows by their PriceVolumeString text, using ordinal comparison clamped to -1,
 * 0 or 1.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class PriceVolumeComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as TeamAlertRecord;
            var b = y as TeamAlertRecord;

            // This compares the formatted text, not the numbers, so "10" ranks before "9" because
            // '1' is below '9'. A null record ranks below any text.
            var result = String.Compare(
                a?.PriceVolumeString,
                b?.PriceVolumeString,
                StringComparison.Ordinal);

            return Math.Sign(result);
        }
    }
}
