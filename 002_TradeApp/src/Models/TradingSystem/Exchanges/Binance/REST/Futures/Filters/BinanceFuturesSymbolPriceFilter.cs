/*
 * Holds the Binance futures price limits for a symbol: minimum, maximum and tick size. Deserialize
 * parses them from the raw field dictionary. Attach copies the tick size onto the Symbol as-is and
 * stores the bounds after passing them through the symbol's GetLongPrice. ToString prints the
 * parsed decimals, not the converted bounds.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal sealed record BinanceFuturesSymbolPriceFilter : BinanceFuturesSymbolFilter
{
    [DataMember(Name = "minPrice")]
    public decimal MinPrice { get; set; }

    [DataMember(Name = "maxPrice")]
    public decimal MaxPrice { get; set; }

    [DataMember(Name = "tickSize")]
    public decimal TickSize { get; set; }

    /// <summary>
    /// The keys "maxPrice", "minPrice" and "tickSize" must all exist, or the indexer throws
    /// KeyNotFoundException. A null value throws when ToString is called on it.
    /// </summary>
    public static BinanceFuturesSymbolPriceFilter Deserialize(Dictionary<string, object> values)
    {
        var maxPrice = NumericUtility.ParseDecimal(values["maxPrice"].ToString()!);
        var minPrice = NumericUtility.ParseDecimal(values["minPrice"].ToString()!);
        var tickSize = NumericUtility.ParseDecimal(values["tickSize"].ToString()!);

        return new BinanceFuturesSymbolPriceFilter
        {
            MaxPrice = maxPrice,
            MinPrice = minPrice,
            TickSize = tickSize,
        };
    }

    /// <summary>
    /// TickSize is assigned before the two GetLongPrice calls. If that method reads the symbol's
    /// tick size, it already sees the new value. The bounds are stored as whatever GetLongPrice
    /// returns, not as the parsed decimals.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.TickSize = TickSize;
        symbol.MaxPrice = symbol.GetLongPrice(MaxPrice);
        symbol.MinPrice = symbol.GetLongPrice(MinPrice);
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(BinanceFuturesSymbolPriceFilter));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Members are printed in the order MinPrice, MaxPrice, TickSize, with ", " first only if the
    /// base appended members.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("MinPrice = ");
        builder.Append(MinPrice);

        builder.Append(", MaxPrice = ");
        builder.Append(MaxPrice);

        builder.Append(", TickSize = ");
        builder.Append(TickSize);

        return true;
    }
}
