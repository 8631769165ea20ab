/*
 * Wraps the array of BingXSymbol read from the JSON key symbols; the array starts empty, not null.
 * Equality, hashing and Clone treat the array as a single reference and never compare its items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.BingX.REST.Spot
{
  internal sealed class BingXSymbols : IEquatable<BingXSymbols>
  {
    private Type _type = typeof(BingXSymbols);

    /// <summary>
    /// Array of exchange symbols.
    /// </summary>
    [DataMember(Name = "symbols")]
    public BingXSymbol[] Symbols { get; set; } = Array.Empty<BingXSymbol>();
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("BingXSymbols");
      builder.Append(" { ");
      if (PrintEarlierProps(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool PrintEarlierProps(StringBuilder builder)
    {
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("Symbols = ");
      // Arrays print their type name rather than their items, so this shows the BingXSymbol[] type
      // name.
      builder.Append((object) this.Symbols);
      return true;
    }
    public static bool operator !=(BingXSymbols left, BingXSymbols right)
    {
      return !(left == right);
    }

    public static bool operator ==(BingXSymbols left, BingXSymbols right)
    {
      if ((object) left == (object) right)
        return true;
      return (object) left != null && left.Equals(right);
    }
    public override int GetHashCode()
    {
      // Arrays hash by reference, so two wrappers over separate arrays with equal contents
      // generally hash differently.
      return EqualityComparer<Type>.Default.GetHashCode(this._type) * -1521134295 + EqualityComparer<BingXSymbol[]>.Default.GetHashCode(this.Symbols);
    }
    public override bool Equals(object? obj)
    {
      return this.Equals(obj as BingXSymbols);
    }

    public bool Equals(BingXSymbols? other)
    {
      if ((object) this == (object) other)
        return true;
      // Arrays compare by reference, so this is true only when both wrappers share the same array
      // instance.
      return (object) other != null && this._type == other._type && EqualityComparer<BingXSymbol[]>.Default.Equals(this.Symbols, other.Symbols);
    }
    public BingXSymbols Clone()
    {
      return new BingXSymbols(this);
    }

    private BingXSymbols(BingXSymbols original)
    {
      // Copies the array reference, so the clone and the original share one array, and a change to
      // an element is seen by both.
      this.Symbols = original.Symbols;
    }

    public BingXSymbols()
    {
    }
  }
}
