/*
 * Holds the channel, event and optional error fields that every socket message carries, mapped
 * from JSON through DataMember names. The generic record extends it with a typed result, and the
 * copy constructor carries these fields into copies.
 */
using JetBrains.Annotations;
using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket
{
    record GateIoSocketMessage
    {
        /// <summary>
        /// 频道 String
        /// 前缀subscribe-代表订阅消息，前缀unsubscribe-代表退订消息
        /// spot.tickers 现货成交信息
        /// 服务器推送数据的时候需要客户端回传应答
        /// </summary>
        [CanBeNull, DataMember(Name = "channel")]
        public string Channel { get; set; } = string.Empty;

        /// <summary>
        /// 事件状态 String
        /// 请求时为subscribe或unsubscribe
        /// 推送数据事件时为update。
        /// </summary>
        [CanBeNull, DataMember(Name = "event")]
        public string Event { get; set; } = string.Empty;

        /// <summary>
        /// 出错时发送的信息，正常时没有
        /// </summary>
        [CanBeNull, DataMember(Name = "error")]
        public GateIoSocketException? Error { get; set; }

        // protected: for any inheritors
        protected GateIoSocketMessage(GateIoSocketMessage original)
        {
            // `with` expressions and the generic record's copy constructor both go through this
            // constructor. Any property added to this record must also be copied here, or copies
            // will hold its default value.
            Channel = original.Channel;
            Event = original.Event;
            Error = original.Error;
        }
        /// <summary>
        /// Declaring the copy constructor removes the implicit parameterless one, so this line
        /// brings it back and lets instances be built with no arguments.
        /// </summary>
        public GateIoSocketMessage() { }
    }
}
