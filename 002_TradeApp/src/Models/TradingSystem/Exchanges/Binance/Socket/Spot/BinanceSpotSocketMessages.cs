/*
 * Defines the account-balance event read from the socket and the authentication request written to
 * it. An account event carries an array of per-asset balances under "B", each with an available
 * and a locked amount. Going out, a request wraps a method name, an id and a parameter object
 * holding key, signature, timestamp and receive window. It serializes itself to a UTF-16 JSON
 * string each time RequestStr is read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot
{
    internal sealed record BinanceSpotAccountMessage : BinanceSocketEvent
    {
        /// <summary>
        /// Assets defaults to an empty array, so an event with no "B" key iterates as zero assets.
        /// </summary>
        [DataMember(Name = "B")]
        public BinanceSpotAssetMessage[] Assets { get; set; } = Array.Empty<BinanceSpotAssetMessage>();
    }

    internal sealed record BinanceSpotAssetMessage
    {
        [DataMember(Name = "a"), JsonCustomSerializer(typeof(SpanStringPoolConverter))]
        public string Asset { get; set; } = string.Empty;

        [DataMember(Name = "f"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Available { get; set; }

        [DataMember(Name = "l"), JsonCustomSerializer(typeof(SpanDecimalConverter))]
        public decimal Locked { get; set; }
    }

    public class BinanceSpotAuthSocketParams
    {
        public BinanceSpotAuthSocketParams()
        {
            ApiKey = string.Empty;
            Signature = string.Empty;
            // Both constructors set the window to 45000, and the parameterless one leaves
            // Timestamp at 0.
            RecvWindow = 45_000;
        }
        public BinanceSpotAuthSocketParams(string apiKey, string signature, long timestamp)
        {
            ApiKey = apiKey;
            Signature = signature;
            Timestamp = timestamp;
            RecvWindow = 45_000;
        }

        [DataMember(Name = "apiKey")]
        public string ApiKey { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }

        [DataMember(Name = "recvWindow")]
        public long RecvWindow { get; set; }
    }

    internal sealed record BinanceSpotAuthSocketRequest : ISocketRequest
    {
        public BinanceSpotAuthSocketRequest()
        {
        }

        public BinanceSpotAuthSocketRequest(string method, BinanceSpotAuthSocketParams parameters, int requestId)
        {
            Method = method;
            Parameters = parameters;
            RequestId = requestId;
        }

        [DataMember(Name = "method")]
        public string Method { get; set; } = string.Empty;

        [DataMember(Name = "params")]
        public BinanceSpotAuthSocketParams Parameters { get; set; }

        [DataMember(Name = "id")]
        public int RequestId { get; set; }

        [IgnoreDataMember]
        public Func<ISocketRequest, string>? Authenticate { get; }

        /// <summary>
        /// Serialized anew on every access, so changes made to Method, Parameters or RequestId
        /// appear in the next string. Members marked IgnoreDataMember stay out of the JSON.
        /// </summary>
        [IgnoreDataMember]
        public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
    }
}
