/*
 * Holds one balance change event: an asset name under JSON key "a" and a decimal delta under key
 * "d", each read through a named converter and added to the base socket event. It renders itself
 * as text by chaining PrintMembers up the record hierarchy.
 */
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;

internal sealed record BinanceSpotBalanceMessage : BinanceSocketEvent
{
    [DataMember(Name = "a")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Asset { get; set; } = string.Empty;

    [DataMember(Name = "d")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Delta { get; set; }

    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.Append(nameof(BinanceSpotBalanceMessage));
        sb.Append(" { ");

        if (PrintMembers(sb)) sb.Append(' ');

        sb.Append('}');

        return sb.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The ", " goes in only when the base wrote something. Asset and Delta follow, e.g. "Asset
        // = BTC, Delta = 0.5".
        if (base.PrintMembers(builder)) builder.Append(", ");

        builder.Append($"{nameof(Asset)} = ");
        builder.Append(Asset);
        builder.Append($", {nameof(Delta)} = ");
        builder.Append(Delta);

        return true;
    }
}
