/*
 * Readonly value pair that links a spot symbol name to a futures symbol name, both set by the
 * constructor.
 */
namespace TradeApp.Models.TradingSystem.Exchanges;


internal readonly struct RelatedSymbolsException
{
    internal string SpotName { get; init; }
    internal string FuturesName { get; init; }


    public RelatedSymbolsException(string spotName, string futuresName)
    {
        SpotName = spotName;
        FuturesName = futuresName;
    }
}
