/*
 * Holds one spot candlestick from BingX REST data: open and close times as raw longs, and four
 * prices plus volume as decimals. Its JSON form is read and written by the formatter named in the
 * class attribute, not by per-property names. Equality, hashing, ToString and Clone each walk the
 * same seven properties in the same order. A new property therefore has to be added to every one
 * of them, so that equal objects still hash alike and clones stay complete.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using SpanJson;
using TradeApp.TradingSystem.Exchanges.BingX.JsonFormatters;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot
{
  [JsonCustomSerializer(typeof(BingXSpotKlineArrayFormatter))]
  internal sealed class BingXSpotKline : IEquatable<BingXSpotKline>
  {
    /// <summary>
    /// Set by its initializer for every instance, clones included, and mixed into both the hash and
    /// the equality check; nothing shown reassigns it.
    /// </summary>
    private Type _type = typeof(BingXSpotKline);

    public long OpenTime { get; set; }

    public decimal OpenPrice { get; set; }

    public decimal HighPrice { get; set; }

    public decimal LowPrice { get; set; }

    public decimal ClosePrice { get; set; }

    public decimal Volume { get; set; }

    public long CloseTime { get; set; }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("BingXSpotKline");
      builder.Append(" { ");
      // PrintEarlierProps returns true unconditionally, so the space before the brace is always
      // added, giving text like "BingXSpotKline { OpenTime = 1, ..., CloseTime = 2 }".
      if (PrintEarlierProps(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool PrintEarlierProps(StringBuilder builder)
    {
      // Throws InsufficientExecutionStackException instead of overflowing when the stack is nearly
      // exhausted.
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("OpenTime = ");
      builder.Append((object) this.OpenTime);
      builder.Append(", OpenPrice = ");
      // Boxed decimals print through their own ToString, so the separators follow the current
      // culture.
      builder.Append((object) this.OpenPrice);
      builder.Append(", HighPrice = ");
      builder.Append((object) this.HighPrice);
      builder.Append(", LowPrice = ");
      builder.Append((object) this.LowPrice);
      builder.Append(", ClosePrice = ");
      builder.Append((object) this.ClosePrice);
      builder.Append(", Volume = ");
      builder.Append((object) this.Volume);
      builder.Append(", CloseTime = ");
      builder.Append((object) this.CloseTime);
      return true;
    }
    public static bool operator !=(BingXSpotKline left, BingXSpotKline right)
    {
      return !(left == right);
    }

    public static bool operator ==(BingXSpotKline left, BingXSpotKline right)
    {
      // The reference check covers the case where both are null. A null left with a non-null right
      // gives false, and a non-null left defers to Equals, which handles a null right.
      if ((object) left == (object) right)
        return true;
      return (object) left != null && left.Equals(right);
    }
    public override int GetHashCode()
    {
      // Starts from the type hash, then for each property multiplies by -1521134295 and adds that
      // property's hash. Decimal hashing is by value, so prices of 1.0 and 1.00 hash the same,
      // just as they compare equal.
      return ((((((EqualityComparer<Type>.Default.GetHashCode(this._type) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.OpenTime)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.OpenPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.HighPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.LowPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.ClosePrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.Volume)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(this.CloseTime);
    }
    public override bool Equals(object? obj)
    {
      return this.Equals(obj as BingXSpotKline);
    }

    public bool Equals(BingXSpotKline? other)
    {
      if ((object) this == (object) other)
        return true;
      // The conditional yields 0 as soon as one of the first six properties differs, and otherwise
      // lets CloseTime decide. All seven must match, so two candles that differ only in Volume are
      // unequal.
      return (object) other != null && this._type == other._type && (!EqualityComparer<long>.Default.Equals(this.OpenTime, other.OpenTime) || !EqualityComparer<decimal>.Default.Equals(this.OpenPrice, other.OpenPrice) || !EqualityComparer<decimal>.Default.Equals(this.HighPrice, other.HighPrice) || !EqualityComparer<decimal>.Default.Equals(this.LowPrice, other.LowPrice) || !EqualityComparer<decimal>.Default.Equals(this.ClosePrice, other.ClosePrice) || !EqualityComparer<decimal>.Default.Equals(this.Volume, other.Volume) ? 0 : (EqualityComparer<long>.Default.Equals(this.CloseTime, other.CloseTime) ? 1 : 0)) != 0;
    }
    public BingXSpotKline Clone()
    {
      return new BingXSpotKline(this);
    }

    /// <summary>
    /// Copies each property by value; _type comes from its field initializer, which runs before
    /// this body.
    /// </summary>
    private BingXSpotKline(BingXSpotKline original)
    {
      this.OpenTime = original.OpenTime;
      this.OpenPrice = original.OpenPrice;
      this.HighPrice = original.HighPrice;
      this.LowPrice = original.LowPrice;
      this.ClosePrice = original.ClosePrice;
      this.Volume = original.Volume;
      this.CloseTime = original.CloseTime;
    }

    public BingXSpotKline()
    {
    }
  }
}
