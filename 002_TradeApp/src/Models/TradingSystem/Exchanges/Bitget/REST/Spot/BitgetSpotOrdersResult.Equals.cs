// ReSharper disable UnusedAutoPropertyAccessor.Global
// ReSharper disable MemberCanBePrivate.Global

using System.Runtime.CompilerServices;

#nullable enable

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.REST.Spot;

partial class BitgetSpotOrdersResult : IEquatable<BitgetSpotOrdersResult>
{
    /// <summary>
    /// Type of current class
    /// </summary>
    [CompilerGenerated]
    private Type EqualityContract
    {
        // Used in equality and hashing so that only instances of exactly this type can be equal.
        [CompilerGenerated]
        get => typeof(BitgetSpotOrdersResult);
    }

    /// <summary>
    /// Return string representation of current class
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(nameof(BitgetSpotOrdersResult));
        stringBuilder.Append(" { ");
        // Always true here, which gives "BitgetSpotOrdersResult { Orders = ..., IdLessThan = ...
        // }".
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
    public static bool operator !=(BitgetSpotOrdersResult left, BitgetSpotOrdersResult right) => !(left == right);

    /// <summary>
    /// Check if left and right are equal
    /// </summary>
    /// <param name="left">left value</param>
    /// <param name="right">right value</param>  
    /// <returns>True if left and right are equal, otherwise false</returns>
    public static bool operator ==(BitgetSpotOrdersResult left, BitgetSpotOrdersResult right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);


    /// <summary>
    /// Returns hash code for current class
    /// </summary>
    /// <returns>Hash code</returns>
    public override int GetHashCode()
    {
        var hashCode = EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract);
        // The default array comparer uses reference identity, so two results with element-wise
        // equal orders still hash differently. A null Orders hashes to 0.
        hashCode = hashCode * -1521134295 + EqualityComparer<BitgetSpotOrder[]>.Default.GetHashCode(this.Orders!);
        hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.IdLessThan);

        return hashCode;
    }

    /// <summary>
    /// Check if current instance is equal to passed object
    /// </summary>
    /// <param name="obj">Object for compare with</param>
    /// <returns>True if current instance is equal to passed object, otherwise false</returns>
    public override bool Equals(object? obj) => this.Equals(obj as BitgetSpotOrdersResult);

    /// <summary>
    /// Check if current instance is equal to passed object
    /// </summary>
    /// <param name="other">Object for compare with</param>
    /// <returns>True if current instance is equal to passed object, otherwise false</returns>
    public bool Equals(BitgetSpotOrdersResult? other)
    {
        // Orders is compared by reference, not element by element: results deserialized separately
        // are unequal even when their contents match, while clones are equal because they share
        // the same array.
        return ReferenceEquals(this, other) ||
        other is not null &&
        this.EqualityContract == other.EqualityContract &&
        EqualityComparer<BitgetSpotOrder[]>.Default.Equals(
            this.Orders,
            other.Orders) &&
        EqualityComparer<string>.Default.Equals(this.IdLessThan, other.IdLessThan);
    }

    /// <summary>
    /// Deconstruction to tuple
    /// </summary>
    /// <param name="orders">Orders</param>
    /// <param name="idLessThan">ID less than</param>
    public void Deconstruct(
        out BitgetSpotOrder[]? orders,
        out string idLessThan)
    {
        // This hands out the same array instance, so changes made through the returned array are
        // visible through this object.
        orders = this.Orders;
        idLessThan = this.IdLessThan;
    }

    /// <summary>
    /// Clone
    /// </summary>
    /// <returns>Cloned object</returns>
    public BitgetSpotOrdersResult Clone() => new BitgetSpotOrdersResult(this);

    /// <summary>
    /// Default constructor
    /// </summary>
    public BitgetSpotOrdersResult()
    {
    }
        
    /// <summary>
    /// Copy constructor
    /// </summary>
    private BitgetSpotOrdersResult(BitgetSpotOrdersResult original)
    {
        // A shallow copy: the clone and the original share one array, so replacing an element in
        // one of them shows in both.
        this.Orders = original.Orders;
        this.IdLessThan = original.IdLessThan;
    }
}
