using SpanJson;
using System;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket.Spot
{
    /// <summary>
    /// One candlestick update. Prices and volume are decoded as decimals through custom converters.
    /// </summary>
    sealed record GateIoSpotKlineMessage
    {
        /// <summary>
        /// 原始类型: number (long)
        /// Unix 时间戳格式，单位为秒
        /// </summary>
        [JsonCustomSerializer(typeof(SpanLongFromStringConverter)), DataMember(Name = "t")]
        public long OpenTime { get; set; }

        /// <summary>
        /// 原始类型: number
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "c")]
        public decimal ClosePrice { get; set; }

        /// <summary>
        /// 原始类型: number
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "h")]
        public decimal HighPrice { get; set; }

        /// <summary>
        /// 原始类型: number
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "l")]
        public decimal LowPrice { get; set; }

        /// <summary>
        /// 原始类型: number
        /// </summary>
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        [DataMember(Name = "o")]
        public decimal OpenPrice { get; set; }

        /// <summary>
        /// Holds both the interval and the market, split at the first underscore. Symbol and
        /// Interval rely on that layout.
        /// </summary>
        [DataMember(Name = "n")]
        public string Stream { get; set; } = string.Empty;

        /// <summary>
        /// 原始类型: number
        /// 交易量
        /// 以基础货币计
        /// </summary>
        [DataMember(Name = "a")]
        [JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal BaseVolume { get; set; }

        /// <summary>
        /// 原始类型: boolean
        /// true 代表该 K 线已完成
        /// 若 interval 为 5m，则当 5 分钟过去时将推送该通知
        /// </summary>
        [DataMember(Name = "w")]
        public bool Final { get; set; }

        /// <summary>
        /// Takes everything after the first underscore. "5m_BTC_USDT" gives "BTC_USDT". With no
        /// underscore, IndexOf returns -1 and the whole Stream is returned.
        /// </summary>
        public string Symbol => Stream.Substring(Stream.IndexOf('_', StringComparison.Ordinal) + 1);

        /// <summary>
        /// Takes everything before the first underscore. "5m_BTC_USDT" gives "5m". With no
        /// underscore, or an empty Stream, Substring(0, -1) throws ArgumentOutOfRangeException.
        /// </summary>
        public string Interval => Stream.Substring(0, Stream.IndexOf('_', StringComparison.Ordinal));
    }
}
