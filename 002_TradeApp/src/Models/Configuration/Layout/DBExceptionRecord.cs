using System.ComponentModel.DataAnnotations;
using Braroro.Enums;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Configuration.Layout
{
    /// <summary>
    /// A notification record stored with a separate key, turned back into a plain record through
    /// GetSource.
    /// </summary>
    internal sealed class DBExceptionRecord : NotificationRecord
    {
        public DBExceptionRecord(NotificationRecord record)
            : base(record.Date, record.Exchange, record.ExceptionID, record.ExceptionMessage, record.Link, record.ShowLinkButton)
        {
            ID = Guid.NewGuid().ToString();
        }

        // EF Core binds these parameters to the properties of the same names (a parameter "id"
        // would look for "Id", not "ID") and sets ID afterwards.
        private DBExceptionRecord(DateTime date, ExchangeType exchange, string exceptionID, string exceptionMessage, string link, bool showLinkButton)
            : base(date, exchange, exceptionID, exceptionMessage, link, showLinkButton)
        {
            ID = string.Empty;
        }

        [Key]
        public string ID { get; set; }

        public NotificationRecord GetSource()
        {
            return new NotificationRecord(this.Date, this.Exchange, this.ExceptionID, this.ExceptionMessage, this.Link, this.ShowLinkButton);
        }
    }
}
