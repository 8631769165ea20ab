using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket
{
    /// <summary>
    /// Represents a generic message that might be received from or sent to a websocket.
    /// Contains information about the message type, topic, and subject.
    /// </summary>
    internal record KucoinSocketMessage
    {
        /// <summary>
        /// The type of the message.
        /// It indicates the kind of event or payload that the message contains.
        /// </summary>
        /// <example>Identification string for different kind of a message.</example>
        [DataMember(Name = "type")]
        [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// The topic associated with the message.
        /// The topic usually represents the data channel or market stream the message belongs to.
        /// </summary>
        /// <example>"/spotMarket/level2Depth5:BTC-USDT"</example>
        [DataMember(Name = "topic")]
        public string Topic { get; set; } = string.Empty;

        /// <summary>
        /// The specific subject of the message, describing the action or content type.
        /// </summary>
        /// <example>"level2"</example>
        [DataMember(Name = "subject")]
        public string Subject { get; set; } = string.Empty;
    } // end record
} // end namespace
