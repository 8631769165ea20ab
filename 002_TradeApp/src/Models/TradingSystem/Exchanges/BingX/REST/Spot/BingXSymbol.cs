/*
 * Describes one spot trading pair from BingX REST JSON: its name, step and tick sizes, an integer
 * status and an optional online time, each bound to the JSON key in its DataMember attribute.
 * Symbol is read through a string-pool converter, and TimeOnline through a nullable DateTime
 * converter. Symbol starts as an empty string, so a new instance holds no null name until one is
 * assigned. ToString, Equals, GetHashCode and Clone all cover the same five properties in the same
 * order.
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
  internal sealed class BingXSymbol : IEquatable<BingXSymbol>
  {
    private Type _type = typeof(BingXSymbol);

    /// <summary>
    /// Symbol.
    /// </summary>
    [DataMember(Name = "symbol")]
    [JsonCustomSerializer(typeof(SpanStringPoolConverter))]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Kept as a decimal and compared by value, so a step of 0.010 equals one of 0.01.
    /// </summary>
    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    [DataMember(Name = "status")]
    public int Status { get; set; }

    /// <summary>
    /// Nullable, so it stays null until a value is assigned.
    /// </summary>
    [JsonCustomSerializer(typeof(SpanNullableDateTimeFromLongConverter))]
    [DataMember(Name = "timeOnline")]
    public DateTime? TimeOnline { get; set; }
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      builder.Append("BingXSymbol");
      builder.Append(" { ");
      if (PrintEarlierProps(builder))
        builder.Append(' ');
      builder.Append('}');
      return builder.ToString();
    }

    private bool PrintEarlierProps(StringBuilder builder)
    {
      RuntimeHelpers.EnsureSufficientExecutionStack();
      builder.Append("Symbol = ");
      // A null Symbol boxes to null and appends nothing after the label.
      builder.Append((object) this.Symbol);
      builder.Append(", StepSize = ");
      builder.Append((object) this.StepSize);
      builder.Append(", TickSize = ");
      builder.Append((object) this.TickSize);
      builder.Append(", Status = ");
      builder.Append((object) this.Status);
      builder.Append(", TimeOnline = ");
      // A null TimeOnline boxes to null, leaving "TimeOnline = " with an empty value.
      builder.Append((object) this.TimeOnline);
      return true;
    }
    public static bool operator !=(BingXSymbol left, BingXSymbol right)
    {
      return !(left == right);
    }

    public static bool operator ==(BingXSymbol left, BingXSymbol right)
    {
      if ((object) left == (object) right)
        return true;
      return (object) left != null && left.Equals(right);
    }
    public override int GetHashCode()
    {
      // EqualityComparer returns 0 for a null Symbol or an empty TimeOnline instead of throwing,
      // so partly filled instances can still be hashed.
      return ((((EqualityComparer<Type>.Default.GetHashCode(this._type) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Symbol)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.StepSize)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(this.TickSize)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.Status)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(this.TimeOnline);
    }
    public override bool Equals(object? obj)
    {
      return this.Equals(obj as BingXSymbol);
    }

    public bool Equals(BingXSymbol? other)
    {
      if ((object) this == (object) other)
        return true;
      // String equality here is ordinal and case-sensitive, so two symbols that differ only in
      // letter case are unequal.
      return (object) other != null && this._type == other._type && (!EqualityComparer<string>.Default.Equals(this.Symbol, other.Symbol) || !EqualityComparer<decimal>.Default.Equals(this.StepSize, other.StepSize) || !EqualityComparer<decimal>.Default.Equals(this.TickSize, other.TickSize) || !EqualityComparer<int>.Default.Equals(this.Status, other.Status) ? 0 : (EqualityComparer<DateTime?>.Default.Equals(this.TimeOnline, other.TimeOnline) ? 1 : 0)) != 0;
    }
    public BingXSymbol Clone()
    {
      return new BingXSymbol(this);
    }

    private BingXSymbol(BingXSymbol original)
    {
      // Strings are immutable, so sharing the Symbol reference still leaves the clone independent.
      this.Symbol = original.Symbol;
      this.StepSize = original.StepSize;
      this.TickSize = original.TickSize;
      this.Status = original.Status;
      this.TimeOnline = original.TimeOnline;
    }

    public BingXSymbol()
    {
    }
  }
}
