/*
 * Holds the Binance futures lot-size limits for a symbol: minimum, maximum and step of quantity.
 * Deserialize parses them from the raw field dictionary, and Attach copies them unchanged onto a
 * Symbol. The type name in ToString is a literal string, so renaming the record does not change
 * its printed name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal sealed record BinanceFuturesSymbolLotSizeFilter : BinanceFuturesSymbolFilter
{
    [DataMember(Name = "minQty")]
    public decimal MinQuantity { get; set; }

    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    /// <summary>
    /// The keys "minQty", "maxQty" and "stepSize" must all exist, or the indexer throws
    /// KeyNotFoundException. Each value is converted to text and then to decimal by ParseDecimal.
    /// </summary>
    public static BinanceFuturesSymbolLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        var minQuantity = NumericUtility.ParseDecimal(values["minQty"].ToString()!);
        var maxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString()!);
        var stepSize = NumericUtility.ParseDecimal(values["stepSize"].ToString()!);

        return new BinanceFuturesSymbolLotSizeFilter
        {
            MaxQuantity = maxQuantity,
            MinQuantity = minQuantity,
            StepSize = stepSize,
        };
    }

    /// <summary>
    /// The values are copied without conversion, unlike the price fields, which go through
    /// GetLongPrice. Because the symbol is passed by ref, the change is visible in the caller's
    /// variable.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.StepSize = StepSize;
        symbol.MaxQuantity = MaxQuantity;
        symbol.MinQuantity = MinQuantity;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("BinanceFuturesSymbolLotSizeFilter");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Writes ", " only if the base PrintMembers reports that it appended members. The three fields
    /// then follow in a fixed order.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");

        }

        builder.Append("MinQuantity = ");
        builder.Append(MinQuantity);

        builder.Append(", MaxQuantity = ");
        builder.Append(MaxQuantity);

        builder.Append(", StepSize = ");
        builder.Append(StepSize);

        return true;
    }
}
