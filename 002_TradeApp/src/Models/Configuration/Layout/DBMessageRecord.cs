using System.ComponentModel.DataAnnotations;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Configuration.Layout
{
    /// <summary>
    /// The base record's own ID is used for storage, so no separate key is declared.
    /// </summary>
    internal sealed class DBMessageRecord : MessageRecord
    {
        public DBMessageRecord(MessageRecord record)
            : base(record.ID, record.CreateDate, record.Message, record.Link, record.LinkButtonCaption, record.IsSeen)
        {
        }

        // EF Core binds these parameters to the properties of the same names (a parameter "id"
        // would look for "Id", not "ID") and sets ID afterwards.
        private DBMessageRecord(DateTime createDate, string message, string link, string linkButtonCaption, bool isSeen)
            : base(Guid.Empty, createDate, message, link, linkButtonCaption, isSeen)
        {
        }

        public MessageRecord GetSource()
        {
            return new MessageRecord(this.ID, this.CreateDate, this.Message, this.Link, this.LinkButtonCaption, this.IsSeen);
        }
    }
}
