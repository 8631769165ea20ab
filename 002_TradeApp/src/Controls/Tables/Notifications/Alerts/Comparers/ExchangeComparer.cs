/*
 * Orders alert rows by exchange. Rows are compared first by the priority that ExchangeTypeUtility
 * assigns to each exchange, then by the exchange description, ignoring case.
 */
using System;
using System.Collections;
using TradeApp.Models.Tables.Notifications;
using Braroro.Utils;

namespace TradeApp.Controls.Tables.Notifications.Alerts.Comparers
{
    internal sealed class ExchangeComparer : IComparer
    {
        public int Compare(
            object x,
            object y)
        {
            var a = x as BaseAlertRecord;
            var b = y as BaseAlertRecord;

            if ( a == null || b == null )
            {
                // A missing record ranks below a present one: only a present gives 1 - 0 = 1, only
                // b present gives 0 - 1 = -1, both missing give 0.
                return ( a != null ? 1 : 0 ) - ( b != null ? 1 : 0 );
            }

            var priority = ExchangeTypeUtility.GetPriority(a.Exchange)
                .CompareTo(ExchangeTypeUtility.GetPriority(b.Exchange));

            if ( priority != 0 )
            {
                return priority;
            }

            // Exchanges with equal priority are ordered by description text.
            return Math.Sign(String.Compare(
                a.Exchange.GetDescription(),
                b.Exchange.GetDescription(),
                StringComparison.OrdinalIgnoreCase));
        }
    }
}
