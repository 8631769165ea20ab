/*
 * Carries the NotificationRecord that describes an exchange error to event handlers.
 */
using System;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Exceptions
{
    internal sealed class ExchangeExceptionEventArgs : System.EventArgs
    {
		public ExchangeExceptionEventArgs(
            NotificationRecord record)
        {
            this.Record = record;
        }

        public NotificationRecord Record { get; init; }
    }
}
