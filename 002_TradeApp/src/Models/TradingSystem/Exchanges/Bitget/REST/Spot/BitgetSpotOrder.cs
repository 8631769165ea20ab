// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable MemberCanBePrivate.Global

using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

/// <summary>
/// Spot order
/// </summary>
[DataContract]
internal sealed partial class BitgetSpotOrder
{
    /// <summary>
    /// Trading pair
    /// </summary>
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    [DataMember(Name = "symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Order Id
    /// </summary>
    [DataMember(Name = "orderId")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Customised order id
    /// </summary>
    [DataMember(Name = "clientOid")]
    public string ClientOrderId { get; set; } = string.Empty;

    /// <summary>
    /// Order price
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "priceAvg")]
    public decimal Price { get; set; }

    /// <summary>
    /// Stop price
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDecimalConverter))]
    [DataMember(Name = "triggerPrice")]
    public decimal? StopPrice { get; set; }

    /// <summary>
    /// Order quantity
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "size")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Filled amount volume
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDecimalConverter))]
    [DataMember(Name = "baseVolume")]
    public decimal ExecutedQuantity { get; set; }

    /// <summary>
    /// Order type
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderType>))]
    [DataMember(Name = "orderType")]
    public BitgetOrderType Type { get; set; }

    /// <summary>
    /// Order direction
    /// </summary>
    [DataMember(Name = "side")]
    public BitgetOrderSide Side { get; set; }

    /// <summary>
    /// Order Status
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetOrderStatus>))]
    [DataMember(Name = "status")]
    public BitgetOrderStatus Status { get; set; }

    /// <summary>
    /// Created time
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "cTime")]
    public DateTime CreateTime { get; set; }

    /// <summary>
    /// Update time
    /// </summary>
    [JsonCustomSerializer(typeof(SpanDateTimeFromStringConverter))]
    [DataMember(Name = "uTime")]
    public DateTime UpdateTime { get; set; }

    /// <summary>
    /// Execution policy
    /// </summary>
    [JsonCustomSerializer(typeof(SpanEnumFromStringConverter<BitgetTimeInForce>))]
    [DataMember(Name = "force")]
    public BitgetTimeInForce TimeInForce { get; set; }

    /// <summary>
    /// Append current state to string builder
    /// </summary>
    /// <param name="stringBuilder">String builder where to append current state</param>
    /// <returns>True if state has been appended to the string builder, otherwise false</returns>
    [CompilerGenerated]
    private bool PrintMembers(StringBuilder stringBuilder)
    {
        // Guards against deep recursion when a nested type's text output calls back into another
        // one; it throws InsufficientExecutionStackException rather than overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("Symbol = ");
        stringBuilder.Append(this.Symbol);
        stringBuilder.Append(", Id = ");
        // Id and ClientOrderId default to empty strings, so unset values print as nothing after
        // the label rather than as a null marker.
        stringBuilder.Append((object) this.Id);
        stringBuilder.Append(", ClientOrderId = ");
        stringBuilder.Append((object) this.ClientOrderId);
        stringBuilder.Append(", Price = ");
        // Price and the other numbers and times use ToString with no culture, so the output
        // follows the current culture, for example 1234.5 may print as 1234,5.
        stringBuilder.Append(this.Price.ToString());
        stringBuilder.Append(", StopPrice = ");
        // A missing trigger price is a null decimal?, which prints as an empty string, so
        // "StopPrice = " is followed directly by the comma.
        stringBuilder.Append(this.StopPrice.ToString());
        stringBuilder.Append(", Quantity = ");
        stringBuilder.Append(this.Quantity.ToString());
        stringBuilder.Append(", ExecutedQuantity = ");
        stringBuilder.Append(this.ExecutedQuantity.ToString());
        stringBuilder.Append(", Type = ");
        // Enums print by member name, or as a number when the value has no named member.
        stringBuilder.Append(this.Type.ToString());
        stringBuilder.Append(", Side = ");
        stringBuilder.Append(this.Side.ToString());
        stringBuilder.Append(", Status = ");
        stringBuilder.Append(this.Status.ToString());
        stringBuilder.Append(", CreateTime = ");
        // Both times are formatted by the current culture with no time zone marker, so the text
        // alone cannot tell UTC from local time.
        stringBuilder.Append(this.CreateTime.ToString());
        stringBuilder.Append(", UpdateTime = ");
        stringBuilder.Append(this.UpdateTime.ToString());
        stringBuilder.Append(", TimeInForce = ");
        stringBuilder.Append(this.TimeInForce.ToString());
        
        // Always true, so ToString always adds a space before the closing brace, giving
        // "BitgetSpotOrder { Symbol = ..., TimeInForce = ... }".
        return true;
    }
}
