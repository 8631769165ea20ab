/*
 * Groups what one market-data subscription needs: the symbol and three decoders (security, market
 * depth, tick), all built from the same numeric symbol id. It also holds a lock object exposed
 * through Sync. The class never takes that lock itself, so serializing use of the decoders is left
 * to whoever holds the state.
 */
using TradeApp.TradingSystem.Prop.MarketData;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

/// <summary>
/// Mutable live state for one native symbol subscription.
/// </summary>
internal sealed class MarketDataState
{
    private readonly object gate = new();
    private readonly Models.TradingSystem.Symbol symbol;
    private readonly PropSecurityDecoder securityDecoder;
    private readonly PropMarketDepthDecoder marketDepthDecoder;
    private readonly PropTickDecoder tickDecoder;

    internal MarketDataState(Models.TradingSystem.Symbol symbol, int symbolId)
    {
        this.symbol = symbol;
        securityDecoder = new(symbolId);
        marketDepthDecoder = new(symbolId);
        tickDecoder = new(symbolId);
    }

    internal object Sync => gate;

    internal Models.TradingSystem.Symbol Symbol => symbol;

    internal PropSecurityDecoder SecurityDecoder => securityDecoder;

    internal PropMarketDepthDecoder MarketDepthDecoder => marketDepthDecoder;

    internal PropTickDecoder TickDecoder => tickDecoder;
}
