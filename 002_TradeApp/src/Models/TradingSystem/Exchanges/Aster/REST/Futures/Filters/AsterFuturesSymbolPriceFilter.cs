/*
 * Holds the price limits and tick size an exchange sets for an Aster futures symbol, parsed from a
 * dictionary of raw values and then copied onto a Symbol. Deserialize reads the three keys,
 * turning each value into text and parsing it with NumericUtility.ParseDecimal. Attach assigns the
 * tick size before converting the min and max prices with symbol.GetLongPrice. The rest writes out
 * the record's printing, hashing and equality so that they combine the base record's members with
 * these three values.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures.Filters
{
  internal sealed record AsterFuturesSymbolPriceFilter : AsterFuturesSymbolFilter
  {
    #region Properties.

    [DataMember(Name = "minPrice")]
    public decimal MinPrice { get; set; }

    [DataMember(Name = "maxPrice")]
    public decimal MaxPrice { get; set; }

    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    #endregion

    #region Static methods.

    public static AsterFuturesSymbolPriceFilter Deserialize(Dictionary<string, object> values)
    {
      // A missing key throws from the dictionary indexer, and a null value throws on ToString.
      var maxPrice = NumericUtility.ParseDecimal(values["maxPrice"].ToString());
      var minPrice = NumericUtility.ParseDecimal(values["minPrice"].ToString());
      var tickSize = NumericUtility.ParseDecimal(values["tickSize"].ToString());

      return new AsterFuturesSymbolPriceFilter
      {
        MaxPrice = maxPrice,
        MinPrice = minPrice,
        TickSize = tickSize
      };
    }

    #endregion

    #region Instance methods.

    /// <summary>
    /// Passing by ref lets the assignments reach the caller's variable even if Symbol is a value
    /// type.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
      symbol.TickSize = TickSize;

      symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
      symbol.MinPrice = symbol.GetLongPrice(MinPrice);
    }

    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder();
      stringBuilder.Append("AsterFuturesSymbolPriceFilter");
      stringBuilder.Append(" { ");
      // PrintMembers here always returns true, so the closing space is always added, as in
      // "AsterFuturesSymbolPriceFilter { MinPrice = 1, MaxPrice = 2, TickSize = 0.1 }" when the
      // base prints nothing.
      if (PrintMembers(stringBuilder))
      {
        stringBuilder.Append(' ');
      }
      stringBuilder.Append('}');
      return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
      // The comma separator is added only when the base record printed members of its own.
      if (base.PrintMembers(builder))
      {
        builder.Append(", ");
      }
      builder.Append("MinPrice = ");
      builder.Append(MinPrice.ToString());
      builder.Append(", MaxPrice = ");
      builder.Append(MaxPrice.ToString());
      builder.Append(", TickSize = ");
      builder.Append(TickSize.ToString());
      return true;
    }

    public override int GetHashCode()
    {
      // Each step multiplies the hash so far by the same constant and adds the next member's hash,
      // with overflow wrapping in the default unchecked context.
      return ((((base.GetHashCode() * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(MinPrice)) * -1521134295) +
        EqualityComparer<decimal>.Default.GetHashCode(MaxPrice)) * -1521134295 + EqualityComparer<decimal>.Default.GetHashCode(TickSize);
    }

    public bool Equals(AsterFuturesSymbolPriceFilter? other)
    {
      // The same instance compares equal at once, before any member is read.
      if ((object)this == other)
      {
        return true;
      }
      return base.Equals((AsterFuturesSymbolFilter?)other) &&
        EqualityComparer<decimal>.Default.Equals(MinPrice, other!.MinPrice) && EqualityComparer<decimal>.Default.Equals(MaxPrice, other.MaxPrice) && EqualityComparer<decimal>.Default.Equals(TickSize, other.TickSize);
    }

    #endregion
  }
}
