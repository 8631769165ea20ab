/*
 * Record for a spot exchange info reply. Only the "symbols" key is mapped, as an array of
 * BinanceSpotSymbol.
 */
using System.Runtime.Serialization;
using SpanJson;
using Braroro.JSON;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;

#pragma warning disable CA1056
#pragma warning disable CA1819

internal sealed record BinanceSpotExchangeInfo
{
    private BinanceSpotSymbol[] _Symbols;


    [DataMember(Name = "symbols")]
    public BinanceSpotSymbol[] Symbols { get => _Symbols; set => _Symbols = value; }


    public BinanceSpotExchangeInfo()
    {
        // Symbols starts as an empty array instead of null.
        this.Symbols = [];
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // This prints the array's type name, not its symbols.
        builder.Append("Symbols = "); builder.Append((object?)this.Symbols);
        return true;
    }
}
