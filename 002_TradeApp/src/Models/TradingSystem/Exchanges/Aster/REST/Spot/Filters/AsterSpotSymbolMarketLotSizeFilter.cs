/*
 * Holds the largest quantity Aster spot allows for a symbol's market orders. Deserialize reads it
 * from the "maxQty" field of the raw dictionary, and Attach stores it in the symbol's
 * MarketMaxQuantity. It is kept apart from the plain lot-size MaxQuantity.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal sealed record AsterSpotSymbolMarketLotSizeFilter : AsterSpotSymbolFilter
{
    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    /// <summary>
    /// Reads only "maxQty". A missing key throws KeyNotFoundException, and a null value throws when
    /// it is converted to text.
    /// </summary>
    public static AsterSpotSymbolMarketLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        var maxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString()!);

        return new AsterSpotSymbolMarketLotSizeFilter
        {
            MaxQuantity = maxQuantity
        };
    }

    /// <summary>
    /// Sets MarketMaxQuantity only, so MaxQuantity from the lot-size filter is not touched.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MarketMaxQuantity = MaxQuantity;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(AsterSpotSymbolMarketLotSizeFilter));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// The output holds just the one member, for example "MaxQuantity = 500".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("MaxQuantity = ");
        builder.Append(MaxQuantity);

        return true;
    }
}
