/*
 * Adds no fields to the shared order book message; only the type name at the front of ToString
 * changes.
 */
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Socket.Spot;

internal sealed record BinanceSpotOrderBookMessage : BinanceOrderBookMessage
{
    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.Append(nameof(BinanceSpotOrderBookMessage));
        sb.Append(" { ");

        if (PrintMembers(sb)) sb.Append(' ');

        sb.Append('}');

        return sb.ToString();
    }

    /// <summary>
    /// Passing on the base result means ToString adds no space when nothing was printed, giving "{
    /// }".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        return base.PrintMembers(builder);
    }
}
