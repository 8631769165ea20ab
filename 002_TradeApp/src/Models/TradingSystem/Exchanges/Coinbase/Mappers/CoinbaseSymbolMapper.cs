/*
 * Maps a Coinbase product description to the app's Symbol, returning null for offline or delisted
 * products so callers can skip them.
 */
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.REST;
using TradeApp.Models.TradingSystem.Exchanges.Coinbase.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Coinbase.Mappers;
internal static class CoinbaseSymbolMapper
{
    public static Symbol? ToSymbol(this CoinbaseSymbol coinbaseSymbol, ExchangeType exchangeType, SymbolType symbolType)
    {
        if (coinbaseSymbol.SymbolStatus is CoinbaseSymbolStatus.offline or CoinbaseSymbolStatus.delisted)
            return null;

        // For non-spot symbols the base asset comes from the product ID with the -PERP-INTX suffix
        // removed case-insensitively, e.g. BTC-PERP-INTX gives BTC. Spot titles join base and
        // quote with a slash, and others concatenate them, e.g. BTC/USD versus BTCUSDC.
        string baseAsset = symbolType == SymbolType.Spot ? coinbaseSymbol.BaseAssetName : coinbaseSymbol.Symbol.Replace("-PERP-INTX", string.Empty, StringComparison.OrdinalIgnoreCase);
        string title = symbolType == SymbolType.Spot ? $"{baseAsset}/{coinbaseSymbol.QuoteAssetName}" : $"{baseAsset}{coinbaseSymbol.QuoteAssetName}";

        // Pre-launch products become pre-trading, and every other status that gets this far is
        // trading.
        Symbol symbol = new Symbol(coinbaseSymbol.Symbol, exchangeType, symbolType)
        {
            BaseAsset = baseAsset,
            QuoteAsset = coinbaseSymbol.QuoteAssetName,
            Title = title,
            WebSocketName = coinbaseSymbol.Alias,
            StepSize = coinbaseSymbol.StepSize,
            TickSize = coinbaseSymbol.TickSize,
            Status = coinbaseSymbol.SymbolStatus == CoinbaseSymbolStatus.PRE_LAUNCH ? TradeStatus.PreTrading : TradeStatus.Trading,
            ListingTime = long.MaxValue,
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask
        };

        return symbol;
    }
}
