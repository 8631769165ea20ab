/*
 * Deserializes a mark price update from the OKX socket, pairing the instrument id with a nullable
 * mark price read by a custom decimal converter.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX.Socket;

internal sealed class OKXMarkPriceMessage
{
    public OKXMarkPriceMessage()
    {
        InstrumentId = string.Empty;
    }

    [DataMember(Name = "instId")]
    public string InstrumentId { get; set; }

    [DataMember(Name = "markPx")]
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    public decimal? MarkPrice { get; set; }
}
