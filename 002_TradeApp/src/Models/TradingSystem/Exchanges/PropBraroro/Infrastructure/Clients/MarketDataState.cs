/*
 * Gathers, for one symbol, a lock object, three decoders bound to that symbol's Id and its
 * subscription counters, so every holder of the same instance shares them. The class takes no lock
 * itself; Sync is exposed for callers to lock around work on the decoders and subscription state.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;
using TradeApp.TradingSystem.Exchanges.PropBraroro.MarketData;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Clients;

internal sealed class MarketDataState
{
    private readonly object sync = new();
    private readonly PropBraroroSymbol symbol;
    private readonly PropTickersDecoder tickersDecoder;
    private readonly PropOrderBookDecoder orderBookDecoder;
    private readonly PropTradeDecoder tradeDecoder;
    private readonly SubscriptionState subscriptionState;

    internal MarketDataState(PropBraroroSymbol symbol)
    {
        this.symbol = symbol;
        // Each decoder gets the symbol's Id here, so it stays tied to this one symbol for the life
        // of the state.
        tickersDecoder = new PropTickersDecoder(symbol.Id);
        orderBookDecoder = new PropOrderBookDecoder(symbol.Id);
        tradeDecoder = new PropTradeDecoder(symbol.Id);
        subscriptionState = new SubscriptionState();
    }

    internal object Sync => sync;

    internal PropBraroroSymbol Symbol => symbol;

    internal PropTickersDecoder TickersDecoder => tickersDecoder;

    internal PropOrderBookDecoder OrderBookDecoder => orderBookDecoder;

    internal PropTradeDecoder TradeDecoder => tradeDecoder;

    internal SubscriptionState SubscriptionState => subscriptionState;
}
