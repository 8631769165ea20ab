/*
 * Describes an outgoing socket request whose properties serialize to JSON under lowercase names.
 * RequestStr produces that JSON text anew on each access. Authenticate is kept out of the JSON.
 */
using System;
using System.Runtime.Serialization;
using SpanJson;
using TradeApp.Core.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Socket;

internal sealed class KucoinSocketRequest : ISocketRequest {
    public KucoinSocketRequest() {
        Id = string.Empty;
        Type = string.Empty;
        Topic = string.Empty;
    }

    /// <summary>
    /// A null topic stays null here, unlike the empty-string defaults of the parameterless
    /// constructor.
    /// </summary>
    public KucoinSocketRequest(string type, string topic = null, bool isPrivate = false) {
        // Each request built this way gets a fresh non-cryptographic GUID string as its id.
        Id = GuidUtility.GenerateNotCryptoQualityGuid().ToString();
        Topic = topic;
        Type = type;
        Response = true;
        PrivateChannel = isPrivate;
    }

    [DataMember(Name = "id")]
    public string Id { get; set; }
    
    [DataMember(Name = "type")]
    public string Type { get; set; }
    
    [DataMember(Name = "topic")]
    public string Topic { get; set; }
    
    [DataMember(Name = "privateChannel")]
    public bool PrivateChannel { get; set; }
    
    [DataMember(Name = "response")]
    public bool Response { get; set; }

    [IgnoreDataMember]
    public Func<ISocketRequest, string>? Authenticate { get; set; }
    
    [IgnoreDataMember]
    public string RequestStr => JsonSerializer.Generic.Utf16.Serialize(this);
}
