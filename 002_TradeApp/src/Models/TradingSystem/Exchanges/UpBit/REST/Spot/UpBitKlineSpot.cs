using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.REST.Spot
{
    /// <summary>
    /// Represents a single candlestick (OHLCV) entry from the Upbit spot minute candles REST endpoint.
    /// </summary>
    internal sealed record UpBitKlineSpot
    {
        /// <summary>
        /// Gets or sets the market code (e.g. "KRW-BTC").
        /// </summary>
        [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanStringPoolConverter))]
        [DataMember(Name = "market")]
        public string Symbol { get; set; }

        /// <summary>
        /// Gets or sets the open time of the candle in UTC.
        /// </summary>
        [SpanJson.JsonCustomSerializer(typeof(Braroro.JSON.SpanDateTimeFromStringConverter))]
        [DataMember(Name = "candle_date_time_utc")]
        public DateTime OpenTime { get; set; }

        /// <summary>
        /// Gets or sets the opening price.
        /// </summary>
        [DataMember(Name = "opening_price")]
        public decimal OpenPrice { get; set; }

        /// <summary>
        /// Gets or sets the highest price during the candle period.
        /// </summary>
        [DataMember(Name = "high_price")]
        public decimal HighPrice { get; set; }

        /// <summary>
        /// Gets or sets the lowest price during the candle period.
        /// </summary>
        [DataMember(Name = "low_price")]
        public decimal LowPrice { get; set; }

        /// <summary>
        /// Gets or sets the closing price.
        /// </summary>
        [DataMember(Name = "trade_price")]
        public decimal ClosePrice { get; set; }

        /// <summary>
        /// Gets or sets the accumulated trade volume in base currency.
        /// </summary>
        [DataMember(Name = "candle_acc_trade_volume")]
        public decimal BaseVolume { get; set; }

        /// <summary>
        /// Gets or sets the accumulated trade value in quote currency (e.g. KRW).
        /// </summary>
        [DataMember(Name = "candle_acc_trade_price")]
        public decimal QuoteVolume { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpBitKlineSpot"/> record.
        /// </summary>
        public UpBitKlineSpot()
        {
            // Symbol starts empty so a candle without "market" holds no null. OpenTime is read
            // from a string by the custom converter, not from epoch numbers as on the socket
            // messages; an absent field leaves it at DateTime.MinValue. Because this is a record,
            // two candles with equal symbol, time and all six numbers compare equal, which lets
            // repeated fetches of the same minute be matched by value.
            Symbol = string.Empty;
        }
    }
}
