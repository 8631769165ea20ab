/*
 * Builds a subscription request whose text is a JSON array of three objects, in order: a ticket, a
 * subscription, and a format. The constructor builds that array once, and RequestStr serializes it
 * again on every read.
 */
using System.Runtime.Serialization;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.UpBit.Socket;

internal sealed record UpbitSocketRequest : ISocketRequest
{
    /// <summary>
    /// Codes are copied with ToArray here, so the enumerable is read once and later changes to its
    /// source do not reach the request. Each instance gets a fresh Guid ticket.
    /// </summary>
    public UpbitSocketRequest(string type, IEnumerable<string> codes, bool isOnlyRealTime)
    {
        Payload =
        [
            new UpbitTicket { Ticket = Guid.NewGuid().ToString() },
            new UpbitSubscribe { Type = type, Codes = codes.ToArray(), IsOnlyRealtime = isOnlyRealTime },
            new UpbitFormat()
        ];
    }

    /// <summary>
    /// IgnoreDataMember keeps these members out when the record itself is serialized. Only the
    /// payload array becomes the request text.
    /// </summary>
    [IgnoreDataMember]
    public object[] Payload { get; }

    /// <summary>
    /// Returns null, so this request supplies no authentication function.
    /// </summary>
    [IgnoreDataMember]
    public Func<ISocketRequest, string> Authenticate => null!;

    [IgnoreDataMember]
    public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(Payload);

    [DataContract]
    internal sealed record UpbitTicket
    {
        [DataMember(Name = "ticket")]
        public string Ticket { get; init; } = string.Empty;
    }

    [DataContract]
    internal sealed record UpbitSubscribe
    {
        [DataMember(Name = "type")]
        public string Type { get; init; } = string.Empty;

        [DataMember(Name = "codes")]
        public IReadOnlyList<string> Codes { get; init; } = [];

        [DataMember(Name = "is_only_realtime")]
        public bool IsOnlyRealtime { get; init; }
    }

    [DataContract]
    internal sealed record UpbitFormat
    {
        [DataMember(Name = "format")]
        public string Format { get; init; } = "SIMPLE_LIST";
    }
}
