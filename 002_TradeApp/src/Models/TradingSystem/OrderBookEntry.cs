/*
 * Holds one order book price level as an immutable pair of price and quantity, both as long
 * values, with value equality over both fields.
 */
namespace TradeApp.Models.TradingSystem;

internal readonly struct OrderBookEntry(long price, long quantity) : IEquatable<OrderBookEntry>
{
    public long Price { get; } = price;
    public long Quantity { get; } = quantity;
    
    public bool Equals(OrderBookEntry other)
    {
        return Price == other.Price && Quantity == other.Quantity;
    }

    public override bool Equals(object? obj)
    {
        return obj is OrderBookEntry other && Equals(other);
    }
    
    /// <summary>
    /// The hash combines both fields, as Equals does, so entries with the same price but different
    /// quantities differ in both.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Price, Quantity);
    }

    public override string ToString()
    {
        return $"OrderBookEntry {{ Price = {Price}, Quantity = {Quantity} }}";
    }

    public static bool operator ==(OrderBookEntry left, OrderBookEntry right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(OrderBookEntry left, OrderBookEntry right)
    {
        return !(left == right);
    }
}
