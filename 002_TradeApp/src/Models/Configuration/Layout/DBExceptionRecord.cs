using System.ComponentModel.DataAnnotations;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Configuration.Layout
{
    /// <summary>
    /// A notification record stored with a separate key, turned back into a plain record through
    /// GetSource.
    /// </summary>
    internal sealed class DBExceptionRecord : NotificationRecord
    {
        [Key]
        public string ID { get; set; }

        public NotificationRecord GetSource()
        {
            return new NotificationRecord(this.Date, this.Exchange, this.ExceptionID, this.ExceptionMessage, this.Link, this.ShowLinkButton);
        }
    }
}
