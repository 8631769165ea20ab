/*
 * Describes an outgoing socket request as time, id, channel, event and payload fields. It turns
 * itself into JSON through RequestStr and carries an authentication callback that is left out of
 * that JSON.
 */
using SpanJson;
using System;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Socket
{
    class GateIoSocketRequest : ISocketRequest
    {
        /// <summary>
        /// Neither constructor sets Timestamp or Id. They stay 0 in the JSON unless the caller
        /// assigns them before reading RequestStr.
        /// </summary>
        [DataMember(Name = "time")]
        public long Timestamp { get; set; }

        /// <summary>
        /// 请求的唯一id号，必填整数
        /// </summary>
        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "channel")]
        public string Channel { get; set; } = string.Empty;

        [DataMember(Name = "event")]
        public string Event { get; set; } = string.Empty;

        [DataMember(Name = "payload")]
        public string[]? Payload { get; set; }

        /// <summary>
        /// The callback takes the request and returns a string. IgnoreDataMember keeps it out of
        /// the serialized request.
        /// </summary>
        [IgnoreDataMember]
        public Func<ISocketRequest, string>? Authenticate { get; set; }

        /// <summary>
        /// Each read serializes the whole object again as UTF-16 JSON. Changes to properties
        /// therefore show up in the next read.
        /// </summary>
        [IgnoreDataMember]
        public string RequestStr => JsonSerializer.NonGeneric.Utf16.Serialize(this);

        public GateIoSocketRequest() { }
        /// <summary>
        /// Payload defaults to null, so requests without arguments can leave it out.
        /// </summary>
        public GateIoSocketRequest(Func<ISocketRequest, string> authenticate, string channel, string @event, string[] payload = null)
        {
            Channel = channel;
            Event = @event;
            Payload = payload;
            Authenticate = authenticate;
        }
    }
}
