using System.ComponentModel.DataAnnotations;
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Configuration.Layout
{
    /// <summary>
    /// The base record's own ID is used for storage, so no separate key is declared.
    /// </summary>
    internal sealed class DBMessageRecord : MessageRecord
    {
        public MessageRecord GetSource()
        {
            return new MessageRecord(this.ID, this.CreateDate, this.Message, this.Link, this.LinkButtonCaption, this.IsSeen);
        }
    }
}
