using System;
using System.ComponentModel.DataAnnotations;
using Braroro.Enums;
using TradeApp.TradingSystem.Trading;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration
{
    [Obsolete("This model is no longer used for saving or loading. See TRD-1098")]
    public sealed class DBAutoOrderParams
    {
        public DBAutoOrderParams( )
        {
        }

        internal DBAutoOrderParams( AutoOrderParams param )
        {
            // A new ID is generated on each conversion, so saving the same params twice makes two
            // rows.
            this.ID = GuidUtility.GenerateNotCryptoQualityGuid( );
            // Only the symbol's hash code is stored, not the symbol; two symbols with equal hashes
            // cannot be told apart on load.
            this.SymbolHash = param.Symbol.GetHashCode( );
            this.ExchangeConnectionID = param.ExchangeConnectionID;
            this.OrderType = param.OrderType;
            // Any offset mode other than Percent is stored as false, that is, ticks.
            this.OffsetIsPercents = param.OffsetMode == AutoTakeStopMode.Percent;
            this.Offset = param.Offset;
        }

        [Key]
        public Guid ID { get; set; }

        /// <summary>
        /// Отступ от цены сделки для выставлении ордера
        /// </summary>
        public Decimal Offset { get; set; }

        /// <summary>
        /// Тип ордера
        /// </summary>
        public OrderType OrderType { get; set; }

        /// <summary>
        /// Отступ для установки стоп лимита
        /// </summary>
        public Decimal StopOffset { get; set; }

        /// <summary>
        /// Отступ в процентах, если false - в тиках
        /// </summary>
        public Boolean OffsetIsPercents { get; set; }

        /// <summary>
        /// Отступ в процентах, если false - в тиках
        /// </summary>
        public Boolean StopOffsetIsPercents { get; set; }

        /// <summary>
        /// Guid Id подключения
        /// </summary>
        public Guid ExchangeConnectionID { get; set; }

        /// <summary>
        /// Holds Symbol.GetHashCode(), so it is only meaningful if that hash is stable between
        /// runs.
        /// </summary>
        public Int32 SymbolHash { get; set; }
    }
}
