/*
 * Holds one spot trade read from BingX REST JSON, with price, quantity, time and the buyer-maker
 * flag bound to the lowercase keys in the DataMember attributes. The time value is read through
 * the converter named on Timestamp rather than as a plain JSON date. ToString, equality, hashing
 * and Clone each cover the four properties in the same order. They must be kept in step whenever a
 * property is added.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot
{
  internal sealed class BingXSpotTrade : IEquatable<BingXSpotTrade>
  {
    /// <summary>
    /// Mixed into the hash and checked in Equals; its initializer sets it on every instance,
    /// including clones made by the private constructor.
    /// </summary>
    private Type _type = typeof(BingXSpotTrade);

    /// <summary>
    /// Price.
    /// </summary>
    [DataMember(Name = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Quantity.
    /// </summary>
    [DataMember(Name = "qty")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Timestamp.
    /// </summary>
    [DataMember(Name = "time")]
    [JsonCustomSerializer(typeof(SpanDateTimeFromLongConverter))]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Is the buyer the market maker?
    /// </summary>
    [DataMember(Name = "buyerMaker")]
    public bool BuyerIsMaker { get; set; }
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("BingXSpotTrade");
      builder.Append(" { ");
      // PrintEarlierProps returns true unconditionally, so the output looks like "BingXSpotTrade {
      // Price = 1.5, Quantity = 2, Timestamp = ..., BuyerIsMaker = True }".
      if (PrintEarlierProps(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool PrintEarlierProps(StringBuilder builder)
    {
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("Price = ");
      builder.Append((object) this.Price);
      builder.Append(", Quantity = ");
      builder.Append((object) this.Quantity);
      builder.Append(", Timestamp = ");
      // The boxed DateTime and decimals print through their ToString, so dates and numbers follow
      // the current culture.
      builder.Append((object) this.Timestamp);
      builder.Append(", BuyerIsMaker = ");
      builder.Append((object) this.BuyerIsMaker);
      return true;
    }
    public static bool operator !=(BingXSpotTrade left, BingXSpotTrade right)
    {
      return !(left == right);
    }

    public static bool operator ==(BingXSpotTrade left, BingXSpotTrade right)
    {
      if ((object) left == (object) right)
        return true;
      return (object) left != null && left.Equals(right);
    }
    public override int GetHashCode()
    {
      // Seeds with the type hash, then for each property multiplies by -1521134295 and adds that
      // property's hash.
      return (((EqualityComparer<Type>.Default.GetHashCode(this._type) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Price)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Quantity)) * -1521134295 + EqualityComparer<DateTime>.Default.GetHashCode(this.Timestamp)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.BuyerIsMaker);
    }
    public override bool Equals(object? obj)
    {
      return this.Equals(obj as BingXSpotTrade);
    }

    public bool Equals(BingXSpotTrade? other)
    {
      if ((object) this == (object) other)
        return true;
      // Yields 0 once price, quantity or timestamp differs, and otherwise lets the buyer-maker
      // flag decide. DateTime equality compares ticks only, so two times that differ just in Kind
      // count as equal.
      return (object) other != null && this._type == other._type && (!EqualityComparer<decimal>.Default.Equals(this.Price, other.Price) || !EqualityComparer<decimal>.Default.Equals(this.Quantity, other.Quantity) || !EqualityComparer<DateTime>.Default.Equals(this.Timestamp, other.Timestamp) ? 0 : (EqualityComparer<bool>.Default.Equals(this.BuyerIsMaker, other.BuyerIsMaker) ? 1 : 0)) != 0;
    }
    public BingXSpotTrade Clone()
    {
      return new BingXSpotTrade(this);
    }

    /// <summary>
    /// Copies all four values; _type is set by its field initializer before this body runs.
    /// </summary>
    private BingXSpotTrade(BingXSpotTrade original)
    {
      this.Price = original.Price;
      this.Quantity = original.Quantity;
      this.Timestamp = original.Timestamp;
      this.BuyerIsMaker = original.BuyerIsMaker;
    }

    public BingXSpotTrade()
    {
    }
  }
}
