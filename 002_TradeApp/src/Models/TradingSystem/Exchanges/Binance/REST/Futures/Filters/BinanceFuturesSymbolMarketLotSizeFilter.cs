/*
 * Holds the largest market-order quantity Binance futures allows for a symbol. Deserialize parses
 * it from "maxQty", and Attach stores it in the symbol's MarketMaxQuantity, separate from the
 * lot-size MaxQuantity.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal sealed record BinanceFuturesSymbolMarketLotSizeFilter : BinanceFuturesSymbolFilter
{
    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    /// <summary>
    /// The "maxQty" key is required. A missing key throws KeyNotFoundException, and a null value
    /// throws during ToString.
    /// </summary>
    public static BinanceFuturesSymbolMarketLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        var maxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString()!);

        return new BinanceFuturesSymbolMarketLotSizeFilter
        {
            MaxQuantity = maxQuantity
        };
    }

    /// <summary>
    /// Writes only MarketMaxQuantity, so it can run before or after the lot-size filter.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MarketMaxQuantity = MaxQuantity;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("BinanceFuturesSymbolMarketLotSizeFilter");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Appends only "MaxQuantity = value", preceded by ", " if the base appended anything.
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
