/*
 * Defines the JSON shapes used on the socket. A base record carries the event type, and the ticker
 * message extends it. A generic envelope pairs an id with a typed event or an error. An outgoing
 * request serializes itself, and a reply record carries the subscription id.
 */
using System;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using System.Runtime.Serialization;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket
{
    internal record BinanceSocketMessage
    {
        /// <summary>
        /// The event name arrives as a string and is mapped onto the enum by a custom converter.
        /// </summary>
        [DataMember(Name = "e")]
        [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSocketEventType>))]
        public BinanceSocketEventType EventType { get;  set; }
    }

    internal sealed record BinanceSocketMessage<T> where T : BinanceSocketEvent
    {
        [DataMember(Name = "id")]
        public int Id { get;  set; }

        /// <summary>
        /// null! only silences the nullable warning, and Event stays null until deserialization
        /// assigns it.
        /// </summary>
        [DataMember(Name = "event")]
        public T Event { get;  set; } = null!;

        [DataMember(Name = "error")]
        public BinanceAPIException? Error { get;  set; }
    }

    internal sealed record BinanceSocketRequest : ISocketRequest
    {
        [DataMember(Name = "method")]
        public string Method { get; set; } = string.Empty;

        [DataMember(Name = "params")]
        public object? Parameters { get; set; }

        [DataMember(Name = "id")]
        public int RequestId { get; set; }

        [IgnoreDataMember]
        public Func<ISocketRequest, string>? Authenticate { get; }

        /// <summary>
        /// This is recomputed on every read, producing UTF-16 JSON with the method, params and id
        /// keys, while the members marked IgnoreDataMember are left out.
        /// </summary>
        [IgnoreDataMember]
        public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);

        public BinanceSocketRequest() { }

        /// <summary>
        /// Parameters is typed object, so its runtime shape decides what appears under "params".
        /// </summary>
        public BinanceSocketRequest(string method, object? parameters, int requestId)
        {
            Method = method;
            Parameters = parameters;
            RequestId = requestId;
        }
    }

    internal sealed record BinanceSubscriptionInfo
    {
        /// <summary>
        /// The JSON key is matched by its DataMember name, not by the property name's casing.
        /// </summary>
        [DataMember(Name = "subscriptionId")]
        public int SubscriptionID { get; set; }
    }
}
