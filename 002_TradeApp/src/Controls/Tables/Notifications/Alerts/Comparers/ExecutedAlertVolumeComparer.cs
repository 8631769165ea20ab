/*
 * Orders executed alert rows by Volume through the shared nullable decimal comparer. Arguments
 * that are null or not ExecutedAlertRecord pass a null volume.
 */
using System.Collections;
using TradeApp.Core.Comparers;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class ExecutedAlertVolumeComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as ExecutedAlertRecord;
            var b = y as ExecutedAlertRecord;

            return NullableDecimalComparer.CompareDecimals(a?.Volume, b?.Volume);
        }
    }
}
