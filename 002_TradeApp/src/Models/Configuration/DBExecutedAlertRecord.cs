/*
 * Wraps an executed alert record for storage. One constructor copies a source record's twelve
 * values into the base, and GetSource builds a new plain ExecutedAlertRecord from those same
 * values.
 */
using TradeApp.Models.Tables.Notifications;

namespace TradeApp.Models.Configuration
{
    internal sealed class DBExecutedAlertRecord : ExecutedAlertRecord
    {
        public DBExecutedAlertRecord() : base() { }

        public DBExecutedAlertRecord(ExecutedAlertRecord source) : base(source.ID, source.Date,
            source.Exchange, source.SymbolName, source.SymbolType,
            source.AlertSource, source.Price, source.TickSizeFormat,
            source.AlertSignal, source.Volume, source.VolumeType, source.HasPush) { }

        public ExecutedAlertRecord GetSource() => new ExecutedAlertRecord(this.ID, this.Date,
            this.Exchange, this.SymbolName, this.SymbolType,
            this.AlertSource, this.Price, this.TickSizeFormat,
            this.AlertSignal, this.Volume, this.VolumeType, this.HasPush);
    }
}
