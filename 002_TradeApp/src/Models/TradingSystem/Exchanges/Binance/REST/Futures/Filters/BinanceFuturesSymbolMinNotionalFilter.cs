/*
 * Holds the minimum notional value Binance futures sets for a symbol. It is read from the
 * "notional" field, not from a field named minNotional. Attach stores it on the Symbol after
 * passing it through the symbol's GetLongPrice.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures.Filters;

internal sealed record BinanceFuturesSymbolMinNotionalFilter : BinanceFuturesSymbolFilter
{
    [DataMember(Name = "notional")]
    public decimal MinNotional { get; set; }

    /// <summary>
    /// The JSON key is "notional", even though the property is called MinNotional.
    /// </summary>
    public static BinanceFuturesSymbolMinNotionalFilter Deserialize(Dictionary<string, object> values)
    {
        var minNotional = NumericUtility.ParseDecimal(values["notional"].ToString()!);

        return new BinanceFuturesSymbolMinNotionalFilter
        {
            MinNotional = minNotional
        };
    }

    /// <summary>
    /// The notional is not copied as-is. The value GetLongPrice returns for this symbol is what
    /// ends up in MinNotional.
    /// </summary>
    public void Attach(ref Symbol symbol)
    {
        symbol.MinNotional = symbol.GetLongPrice(MinNotional);
    }

    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append("BinanceFuturesSymbolMinNotionalFilter");
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }

    /// <summary>
    /// Prints the raw decimal parsed from "notional", not the value that Attach stores on the
    /// symbol.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("MinNotional = ");
        builder.Append(MinNotional);

        return true;
    }
}
