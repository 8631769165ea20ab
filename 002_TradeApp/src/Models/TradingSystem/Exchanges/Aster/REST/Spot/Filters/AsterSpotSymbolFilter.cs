/*
 * Base record for Aster spot symbol filters; ToString wraps whatever PrintMembers appends in
 * "AsterSpotSymbolFilter { ... }", giving "AsterSpotSymbolFilter { }" when nothing is appended.
 */
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot.Filters;

internal record AsterSpotSymbolFilter
{
    public override string ToString()
    {
        var builder = new StringBuilder();

        builder.Append(nameof(AsterSpotSymbolFilter));
        builder.Append(" { ");

        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');

        return builder.ToString();
    }
}
