/*
 * Generic envelope for messages received on the Kraken spot socket: the channel name, the message
 * type and a payload whose shape is set by T.
 */
using System.Runtime.Serialization;
using SpanJson.Formatters;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Socket.Spot
{
    internal sealed class KrakenSpotSocketMessage<T>
    {
        [DataMember(Name = "channel")] public string Channel { get; set; } = string.Empty;

        /// <summary>
        /// The type comes in as a string and is turned into the enum by a converter.
        /// </summary>
        [SpanJson.JsonCustomSerializerAttribute(typeof(SpanEnumFromStringConverter<KrakenSocketMessageType>))]
        [DataMember(Name = "type")]
        public KrakenSocketMessageType Type { get; set; }

        [DataMember(Name = "data")] public T? Data { get; set; }
    }
}
