// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable MemberCanBePrivate.Global

using System.Runtime.CompilerServices;
using SpanJson;
using Braroro.JSON;
using TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

partial class BitgetSpotOrder : IEquatable<BitgetSpotOrder>
{
    /// <summary>
    /// Type of current class
    /// </summary>
    [CompilerGenerated]
    private Type EqualityContract
    {
        // Included in Equals and GetHashCode so that two objects compare equal only when they have
        // the same runtime type; the class is sealed, so this always yields BitgetSpotOrder.
        [CompilerGenerated]
        get => typeof(BitgetSpotOrder);
    }

    /// <summary>
    /// Return string representation of current class
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(nameof(BitgetSpotOrder));
        stringBuilder.Append(" { ");
        // PrintMembers fills in the body; the space is added only when it reports that something
        // was written, which keeps the braces balanced.
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Check if left and right are not equal
    /// </summary>
    /// <param name="left">left value</param>
    /// <param name="right">right value</param>  
    /// <returns>True if left and right are not equal, otherwise false</returns>
    public static bool operator !=(BitgetSpotOrder left, BitgetSpotOrder right) => !(left == right);

    /// <summary>
    /// Check if left and right are equal
    /// </summary>
    /// <param name="left">left value</param>
    /// <param name="right">right value</param>  
    /// <returns>True if left and right are equal, otherwise false</returns>
    public static bool operator ==(BitgetSpotOrder left, BitgetSpotOrder right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);


    /// <summary>
    /// Returns hash code for current class
    /// </summary>
    /// <returns>Hash code</returns>
    public override int GetHashCode()
    {
        // Every field compared in Equals must be mixed in here, and none that Equals skips, or
        // equal orders could hash differently in dictionaries and sets.
        var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        // Multiplying by the constant before adding makes the result depend on field order, so
        // orders that swap two values still usually hash apart. Overflow wraps under the default
        // unchecked context.
        hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Symbol);
        hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Id);
        hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.ClientOrderId);
        // Decimal equality ignores scale, so 1.0 and 1.00 are equal and hash alike.
        hashCode = hashCode * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Price);
        hashCode = hashCode * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(this.StopPrice);
        hashCode = hashCode * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Quantity);
        hashCode = hashCode * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.ExecutedQuantity);
        hashCode = hashCode * -1521134295 + EqualityComparer<BitgetOrderType>.Default.GetHashCode(this.Type);
        hashCode = hashCode * -1521134295 + EqualityComparer<BitgetOrderSide>.Default.GetHashCode(this.Side);
        hashCode = hashCode * -1521134295 + EqualityComparer<BitgetOrderStatus>.Default.GetHashCode(this.Status);
        // DateTime equality compares ticks only and ignores Kind, so the same clock value in UTC
        // and in local time counts as equal.
        hashCode = hashCode * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(this.CreateTime);
        hashCode = hashCode * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(this.UpdateTime);
        hashCode = hashCode * -1521134295 + EqualityComparer<BitgetTimeInForce>.Default.GetHashCode(this.TimeInForce);

        return hashCode;
    }

    /// <summary>
    /// Check if current instance is equal to passed object
    /// </summary>
    /// <param name="obj">Object for compare with</param>
    /// <returns>True if current instance is equal to passed object, otherwise false</returns>
    public override bool Equals(object? obj) => this.Equals(obj as BitgetSpotOrder);

    /// <summary>
    /// Check if current instance is equal to passed object
    /// </summary>
    /// <param name="other">Object for compare with</param>
    /// <returns>True if current instance is equal to passed object, otherwise false</returns>
    public bool Equals(BitgetSpotOrder? other)
    {
        // The fields are compared in the same order as GetHashCode, and the check stops at the
        // first difference. Symbol, Id and ClientOrderId are compared ordinally and are
        // case-sensitive.
        return ReferenceEquals(this, other) ||
        other is not null &&
        this.EqualityContract == other.EqualityContract &&
        EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) &&
        EqualityComparer<string>.Default.Equals(this.Id, other.Id) &&
        EqualityComparer<string>.Default.Equals(this.ClientOrderId, other.ClientOrderId) &&
        EqualityComparer<decimal>.Default.Equals(this.Price, other.Price) &&
        EqualityComparer<decimal?>.Default.Equals(this.StopPrice, other.StopPrice) &&
        EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) &&
        EqualityComparer<decimal>.Default.Equals(this.ExecutedQuantity, other.ExecutedQuantity) &&
        EqualityComparer<BitgetOrderType>.Default.Equals(this.Type, other.Type) &&
        EqualityComparer<BitgetOrderSide>.Default.Equals(this.Side, other.Side) &&
        EqualityComparer<BitgetOrderStatus>.Default.Equals(this.Status, other.Status) &&
        EqualityComparer<DateTime>.Default.Equals(this.CreateTime, other.CreateTime) &&
        EqualityComparer<DateTime>.Default.Equals(this.UpdateTime, other.UpdateTime) &&
        EqualityComparer<BitgetTimeInForce>.Default.Equals(this.TimeInForce, other.TimeInForce);
    }

    /// <summary>
    /// Deconstruction to tuple
    /// </summary>
    /// <param name="symbol">Symbol</param>
    /// <param name="id">Id</param>
    /// <param name="clientOrderId">Client order id</param>
    /// <param name="price">Price</param>
    /// <param name="stopPrice">Stop price</param>
    /// <param name="quantity">Quantity</param>
    /// <param name="executedQuantity">Executed quantity</param>
    /// <param name="type">Type</param>
    /// <param name="side">Side</param>
    /// <param name="status">Status</param>
    /// <param name="createTime">CreateTime</param>
    /// <param name="updateTime">UpdateTime</param>
    /// <param name="timeInForce">Time in force</param>
    public void Deconstruct(
        out string symbol,
        out string id,
        out string clientOrderId,
        out decimal price,
        out decimal? stopPrice,
        out decimal quantity,
        out decimal executedQuantity,
        out BitgetOrderType type,
        out BitgetOrderSide side,
        out BitgetOrderStatus status,
        out DateTime createTime,
        out DateTime updateTime,
        out BitgetTimeInForce timeInForce)
    {
        // The out parameters follow property declaration order; positional deconstruction at call
        // sites breaks if a property is added or moved.
        symbol = this.Symbol;
        id = this.Id;
        clientOrderId = this.ClientOrderId;
        price = this.Price;
        stopPrice = this.StopPrice;
        quantity = this.Quantity;
        executedQuantity = this.ExecutedQuantity;
        type = this.Type;
        side = this.Side;
        status = this.Status;
        createTime = this.CreateTime;
        updateTime = this.UpdateTime;
        timeInForce = this.TimeInForce;
    }

    /// <summary>
    /// Clone
    /// </summary>
    /// <returns>Cloned object</returns>
    public BitgetSpotOrder Clone() => new BitgetSpotOrder(this);

    /// <summary>
    /// Default constructor
    /// </summary>
    public BitgetSpotOrder()
    {
    }
        
    /// <summary>
    /// Copy constructor
    /// </summary>
    private BitgetSpotOrder(BitgetSpotOrder original)
    {
        // Each new property must also be copied here, or Clone will silently leave it at its
        // default.
        this.Symbol = original.Symbol;
        this.Id = original.Id;
        this.ClientOrderId = original.ClientOrderId;
        this.Price = original.Price;
        this.StopPrice = original.StopPrice;
        this.Quantity = original.Quantity;
        this.ExecutedQuantity = original.ExecutedQuantity;
        this.Type = original.Type;
        this.Side = original.Side;
        this.Status = original.Status;
        this.CreateTime = original.CreateTime;
        this.UpdateTime = original.UpdateTime;
        this.TimeInForce = original.TimeInForce;
    }
}
