/*
 * Holds the up and down multipliers of the Binance futures percent-price filter. Deserialize
 * parses "multiplierUp" and "multiplierDown" from the raw field dictionary, and Attach copies both
 * onto the Symbol unchanged. ToString and PrintMembers format them as
 * "BinanceFuturesSymbolPercentPriceFilter { MultiplierUp = 1.05, MultiplierDown = 0.95 }".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal sealed record BinanceFuturesSymbolPercentPriceFilter : BinanceFuturesSymbolFilter
{
    [DataMember(Name = "multiplierUp")]
    public decimal MultiplierUp { get; set; }

    [DataMember(Name = "multiplierDown")]
    public decimal MultiplierDown { get; set; }

    /// <summary>
    /// Both keys must be present, or the indexer throws KeyNotFoundException. Values are converted
    /// to text and then to decimal by ParseDecimal.
    /// </summary>
    public static BinanceFuturesSymbolPercentPriceFilter Deserialize(Dictionary<string, object> values)
    {
        var multiplierUp = NumericUtility.ParseDecimal(values["multiplierUp"].ToString()!);
        var multiplierDown = NumericUtility.ParseDecimal(values["multiplierDown"].ToString()!);

        return new BinanceFuturesSymbolPercentPriceFilter
        {
            MultiplierUp = multiplierUp,
            MultiplierDown = multiplierDown,
        };
    }

    /// <summary>
    /// The multipliers are stored as plain decimals, not passed through GetLongPrice like prices.
    /// The two assignments are independent, so their order does not matter.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MultiplierDown = MultiplierDown;
        symbol.MultiplierUp = MultiplierUp;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(BinanceFuturesSymbolPercentPriceFilter));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// MultiplierUp is printed before MultiplierDown, with ", " in front only when the base
    /// appended members.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("MultiplierUp = ");
        builder.Append(MultiplierUp);

        builder.Append(", MultiplierDown = ");
        builder.Append(MultiplierDown);

        return true;
    }
}
