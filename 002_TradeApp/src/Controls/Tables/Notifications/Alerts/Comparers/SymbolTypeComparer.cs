/*
 * Orders alert rows by SymbolTypeTitle, ignoring case. Records that are null or not
 * BaseAlertRecord rank below present ones, and two missing records are equal.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class SymbolTypeComparer : IComparer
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

            // Earlier branches handled both missing and only b missing, so a null a here means b
            // is present, giving -1.
            if ( a == null )
            {
                return -1;
            }

            // Titles differing only in case compare equal, and Math.Sign keeps the result within
            // -1..1.
            return Math.Sign(
                String.Compare(
                    a.SymbolTypeTitle,
                    b.SymbolTypeTitle,
                    StringComparison.OrdinalIgnoreCase));
        }
    }
}
