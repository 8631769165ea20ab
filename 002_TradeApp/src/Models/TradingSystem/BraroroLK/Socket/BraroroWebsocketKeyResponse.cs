/*
 * JSON data contract holding the key string returned for the websocket.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.BraroroLK.Socket;

[DataContract]
internal sealed record BraroroWebsocketKeyResponse
{
    [DataMember(Name = "key")]
    public string Key { get; set; } = string.Empty;
}
