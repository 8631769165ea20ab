/*
 * Carries ticker updates keyed by symbol, exposing the caller's dictionary, uncopied, as
 * read-only.
 */
using TradeApp.Models.TradingSystem;

namespace TradeApp.TradingSystem.Trading;

internal sealed record BatchTickersMessage
{
    public BatchTickersMessage(Dictionary<Symbol, Ticker> updates)
    {
        Updates = updates;
    }

    public IReadOnlyDictionary<Symbol, Ticker> Updates { get; }
}
