/*
 * Holds one order update event from the spot socket, mapping single-letter JSON keys onto typed
 * order fields through DataMember names. Named converters handle the decimals, some strings, some
 * enums and the two DateTime values. Fields without a converter, such as Id, the client order ids
 * and three of the enums, use the serializer's default handling. ToString wraps PrintMembers,
 * which first lets the base event print its members and then appends every field here in
 * declaration order.
 */
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;

internal sealed record BinanceSpotOrderMessage : BinanceSocketEvent
{
    [DataMember(Name = "i")]
    public long Id { get; set; }

    [DataMember(Name = "s")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Several keys differ only by case (c and C, s and S, p and P, x and X), so each DataMember
    /// name must keep its exact case or two fields would read the same key.
    /// </summary>
    [DataMember(Name = "c")]
    public string ClientOrderId { get; set; } = string.Empty;

    [DataMember(Name = "C")]
    public string OrigClientOrderID { get; set; } = string.Empty;

    /// <summary>
    /// Side, TimeInForce and ExecutionType name no converter, unlike Type, Status and RejectReason,
    /// so they rely on the serializer's default enum reading.
    /// </summary>
    [DataMember(Name = "S")]
    public BinanceOrderSide Side { get; set; }

    [DataMember(Name = "o")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSpotOrderType>))]
    public BinanceSpotOrderType Type { get; set; }

    [DataMember(Name = "f")]
    public BinanceTimeInForce TimeInForce { get; set; }

    [DataMember(Name = "q")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Quantity { get; set; }

    [DataMember(Name = "p")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Price { get; set; }

    [DataMember(Name = "P")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal StopPrice { get; set; }

    [DataMember(Name = "X")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceOrderStatus>))]
    public BinanceOrderStatus Status { get; set; }

    [DataMember(Name = "r")]
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BinanceSpotOrderRejectReason>))]
    public BinanceSpotOrderRejectReason RejectReason { get; set; }

    [DataMember(Name = "x")]
    public BinanceExecutionType ExecutionType { get; set; }

    [DataMember(Name = "l")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastQuantityFilled { get; set; }

    [DataMember(Name = "z")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal QuantityFilled { get; set; }

    [DataMember(Name = "L")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal LastPriceFilled { get; set; }

    [DataMember(Name = "n")]
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    public decimal Fee { get; set; }

    [DataMember(Name = "N")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string FeeAsset { get; set; } = string.Empty;

    [DataMember(Name = "T")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime UpdateTime { get; set; }

    [DataMember(Name = "O")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// The result has the form "BinanceSpotOrderMessage { &lt;base members&gt;, Id = 1, Symbol =
    /// BTCUSDT, ... }", with a space before the closing brace because PrintMembers here returns
    /// true.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.Append(nameof(BinanceSpotOrderMessage));
        sb.Append(" { ");

        if (PrintMembers(sb)) sb.Append(' ');

        sb.Append('}');

        return sb.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator goes in only when the base printed something; an empty base puts "Id =
        // ..." right after the opening brace.
        if (base.PrintMembers(builder)) builder.Append(", ");

        builder.Append($"{nameof(Id)} = ");
        builder.Append(Id);
        builder.Append($", {nameof(Symbol)} = ");
        // An empty string prints nothing after "= ", so a Symbol that was never set shows as
        // "Symbol = , ".
        builder.Append(Symbol);
        builder.Append($", {nameof(ClientOrderId)} = ");
        builder.Append(ClientOrderId);
        builder.Append($", {nameof(OrigClientOrderID)} = ");
        builder.Append(OrigClientOrderID);
        builder.Append($", {nameof(Side)} = ");
        builder.Append(Side);
        builder.Append($", {nameof(Type)} = ");
        builder.Append(Type);
        builder.Append($", {nameof(TimeInForce)} = ");
        builder.Append(TimeInForce);
        builder.Append($", {nameof(Quantity)} = ");
        // Decimal and DateTime values are formatted with the current culture, so the same message
        // can print differently under other settings. The labels are property names, not the JSON
        // keys.
        builder.Append(Quantity);
        builder.Append($", {nameof(Price)} = ");
        builder.Append(Price);
        builder.Append($", {nameof(StopPrice)} = ");
        builder.Append(StopPrice);
        builder.Append($", {nameof(Status)} = ");
        builder.Append(Status);
        builder.Append($", {nameof(RejectReason)} = ");
        builder.Append(RejectReason);
        builder.Append($", {nameof(ExecutionType)} = ");
        builder.Append(ExecutionType);
        builder.Append($", {nameof(LastQuantityFilled)} = ");
        builder.Append(LastQuantityFilled);
        builder.Append($", {nameof(QuantityFilled)} = ");
        builder.Append(QuantityFilled);
        builder.Append($", {nameof(LastPriceFilled)} = ");
        builder.Append(LastPriceFilled);
        builder.Append($", {nameof(Fee)} = ");
        builder.Append(Fee);
        builder.Append($", {nameof(FeeAsset)} = ");
        builder.Append(FeeAsset);
        builder.Append($", {nameof(UpdateTime)} = ");
        builder.Append(UpdateTime);
        builder.Append($", {nameof(CreateTime)} = ");
        builder.Append(CreateTime);

        // Returning true tells ToString that members were written, so it adds the space before the
        // closing brace.
        return true;
    }
}
