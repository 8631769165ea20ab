/*
 * Holds one entry of a futures batch-cancel reply: the order id, the client order id, an integer
 * code and a message, each bound to its JSON key through DataMember names. Code is read through a
 * custom SpanJson converter, while the three strings use default handling. Equality, hashing,
 * ToString and Clone all work over the same four properties, so two replies compare equal exactly
 * when every one of those values matches.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Braroro.JSON;
using SpanJson;

namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.REST.Futures;

internal sealed class KucoinFuturesBatchCanelOrderResponse : IEquatable<KucoinFuturesBatchCanelOrderResponse>
{
    [System.Runtime.Serialization.DataMember(Name = "orderId")]
	public string? OrderId { get; set; } = string.Empty;
    [System.Runtime.Serialization.DataMember(Name = "clientOid")]
	public string? ClientOrderId { get; set; } = string.Empty;
    
    /// <summary>
    /// Code is read through SpanIntFromStringConverter instead of SpanJson's default int handling;
    /// removing the attribute changes how the "code" key is parsed.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanIntFromStringConverter))]
    [System.Runtime.Serialization.DataMember(Name = "code")]
	public int Code { get; set; } = default!;
    [System.Runtime.Serialization.DataMember(Name = "msg")]
	public string? Message { get; set; } = string.Empty;
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("KucoinFuturesBatchCanelOrderResponse");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    /// <summary>
    /// It always returns true, so ToString always adds a space before the closing brace; a null
    /// string appends nothing, giving for example "OrderId = , ClientOrderId = a1, Code = 200,
    /// Message = ok".
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("OrderId = ");
        builder.Append(this.OrderId);
        builder.Append(", ClientOrderId = ");
        builder.Append(this.ClientOrderId);
        builder.Append(", Code = ");
        builder.Append(this.Code.ToString());
        builder.Append(", Message = ");
        builder.Append(this.Message);
        return true;
    }
    public static bool operator !=(KucoinFuturesBatchCanelOrderResponse? left, KucoinFuturesBatchCanelOrderResponse? right)
    {
        return !(left == right);
    }

    public static bool operator ==(KucoinFuturesBatchCanelOrderResponse? left, KucoinFuturesBatchCanelOrderResponse? right)
    {
        // Two nulls are equal through ReferenceEquals, and a null left with a non-null right gives
        // false without calling Equals.
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Seeds with the type's hash and then folds in each property as hash * -1521134295 +
        // fieldHash, covering the same fields Equals compares so equal objects hash alike.
        return ((((EqualityComparer<Type>.Default.GetHashCode(typeof(KucoinFuturesBatchCanelOrderResponse)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(OrderId)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(ClientOrderId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Code)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Message));
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as KucoinFuturesBatchCanelOrderResponse);
    }

    public bool Equals(KucoinFuturesBatchCanelOrderResponse? other)
    {
        // The exact runtime type must match, and strings compare ordinally, so a null OrderId and
        // an empty OrderId are not equal.
        return ReferenceEquals(this, other) || other is not null && typeof(KucoinFuturesBatchCanelOrderResponse) == other.GetType() && EqualityComparer<string?>.Default.Equals(OrderId, other.OrderId) && EqualityComparer<string?>.Default.Equals(ClientOrderId, other.ClientOrderId) && EqualityComparer<int>.Default.Equals(Code, other.Code) && EqualityComparer<string?>.Default.Equals(Message, other.Message);
    }

    public KucoinFuturesBatchCanelOrderResponse Clone()
    {
        return new KucoinFuturesBatchCanelOrderResponse(this);
    }

    /// <summary>
    /// A member-by-member copy; the strings are shared, which is harmless because strings are
    /// immutable.
    /// </summary>
    private KucoinFuturesBatchCanelOrderResponse(KucoinFuturesBatchCanelOrderResponse original)
    {
        OrderId = original.OrderId;
        ClientOrderId = original.ClientOrderId;
        Code = original.Code;
        Message = original.Message;
    }

    /// <summary>
    /// Declaring the private copy constructor removes the implicit parameterless one, so it is
    /// written out to keep plain construction possible.
    /// </summary>
    public KucoinFuturesBatchCanelOrderResponse()
    {
    }
}
