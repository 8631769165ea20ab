/*
 * Holds the lot-size limits (minimum, maximum and step of quantity) that Aster spot reports for a
 * symbol. Deserialize builds the record from a dictionary of raw fields, and Attach copies the
 * three values onto a Symbol. ToString and PrintMembers give text such as
 * "AsterSpotSymbolLotSizeFilter { MinQuantity = 0.1, MaxQuantity = 1000, StepSize = 0.1 }".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal sealed record AsterSpotSymbolLotSizeFilter : AsterSpotSymbolFilter
{
    [DataMember(Name = "minQty")]
    public decimal MinQuantity { get; set; }

    [DataMember(Name = "maxQty")]
    public decimal MaxQuantity { get; set; }

    [DataMember(Name = "stepSize")]
    public decimal StepSize { get; set; }

    /// <summary>
    /// All three keys must be present, or the indexer throws KeyNotFoundException. A null value
    /// throws on ToString. Each value is turned into text first, so numbers and strings both go
    /// through ParseDecimal.
    /// </summary>
    public static AsterSpotSymbolLotSizeFilter Deserialize(Dictionary<string, object> values)
    {
        var maxQuantity = NumericUtility.ParseDecimal(values["maxQty"].ToString()!);
        var minQuantity = NumericUtility.ParseDecimal(values["minQty"].ToString()!);
        var stepSize = NumericUtility.ParseDecimal(values["stepSize"].ToString()!);

        return new AsterSpotSymbolLotSizeFilter
        {
            MaxQuantity = maxQuantity,
            MinQuantity = minQuantity,
            StepSize = stepSize,
        };
    }

    /// <summary>
    /// Overwrites only the symbol's step size and quantity bounds and leaves its other fields as
    /// they were. Because of ref, the writes reach the caller's variable even if Symbol is a value
    /// type.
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

        builder.Append("AsterSpotSymbolLotSizeFilter");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// The comma is written only when the base appended something. The base record has no
    /// properties, so the output starts directly with MinQuantity.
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
