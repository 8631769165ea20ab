/*
 * Turns Kraken spot and futures instrument records into the app's Symbol, or returns null when the
 * market should not be offered. Spot symbols take their assets from the socket name's "base/quote"
 * form, renaming two Kraken asset codes. Step and tick sizes are derived from decimal counts as
 * one over a power of ten. Futures are kept only when they are tradeable, unexpired, flexible and
 * open-ended.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Kraken.REST.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Kraken.Mappers;

internal static class KrakenSymbolMapper
{
    public static Symbol? ToSymbol(this KrakenSpotSymbol krakenSymbol, IExchange exchange, string name)
    {
        var status = krakenSymbol.Status.ConvertToTradeStatus();

        // Preview (work in progress: PreTrading) and offline (maintenance, delisted: PostTrading)
        // markets are dropped; every other status is kept and copied onto the symbol.
        if (status is TradeStatus.PreTrading or TradeStatus.PostTrading)
            return null;

        var delimiter = krakenSymbol.WebsocketName.IndexOf('/', StringComparison.OrdinalIgnoreCase);

        // This rejects names with no slash (-1), a leading slash (0) or a trailing slash. For
        // "XBT/USD" the delimiter is 3, so the base is "XBT", normalized to "BTC", and the quote
        // is "USD". Only the first slash splits the name.
        if (delimiter <= 0 || delimiter == krakenSymbol.WebsocketName.Length - 1)
            return null;

        var base_asset = krakenSymbol.WebsocketName[..delimiter].NormalizeAsset();
        var quote_asset = krakenSymbol.WebsocketName[(delimiter + 1)..].NormalizeAsset();

        // WebSocketName is rebuilt from the normalized assets, so it reads "BTC/USD", not
        // "XBT/USD". LotDecimals 8 gives a step of 0.00000001, and with no TickSize, PriceDecimals
        // 1 gives a tick of 0.1.
        return new Symbol(name, exchange.Type, SymbolType.Spot)
        {
            WebSocketName = $"{base_asset}/{quote_asset}",
            BaseAsset = base_asset,
            QuoteAsset = quote_asset,
            Title = $"{base_asset}/{quote_asset}",
            StepSize = 1m / NumericUtility.Pow10Decimal(krakenSymbol.LotDecimals),
            TickSize = krakenSymbol.TickSize ?? 1m / NumericUtility.Pow10Decimal(krakenSymbol.PriceDecimals),
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
            Status = status
        };
    }
    
    public static Symbol? ToSymbol(this KrakenFuturesSymbol krakenSymbol, IExchange exchange)
    {
        if (krakenSymbol.IsExpired == true) return null;
        // A null IsExpired or Tradeable passes these checks, because only an explicit true or
        // false rejects. Any LastTradingTime drops the contract.
        if (krakenSymbol.Tradeable == false || krakenSymbol.Type != KrakenFuturesSymbolType.flexible_futures || krakenSymbol.LastTradingTime is not null) return null;

        // The title joins the assets with no separator. A precision of 4 gives a step of 0.0001,
        // and a missing precision or tick size falls back to 1. Status is always Trading because
        // non-tradeable contracts were rejected above.
        var symbol = new Symbol(krakenSymbol.Symbol, exchange.Type, SymbolType.Future)
        {
            BaseAsset   = krakenSymbol.BaseAsset,
            QuoteAsset  = krakenSymbol.QuoteAsset,
            Title       = $"{krakenSymbol.BaseAsset}{krakenSymbol.QuoteAsset}",
            TickSize    = krakenSymbol.TickSize ?? 1m,
            StepSize    = krakenSymbol.ContractValueTradePrecision is null
                          ? 1m
                          : 1m / NumericUtility.Pow10Decimal((int)krakenSymbol.ContractValueTradePrecision.Value),
            AllowedOrderTypes = SymbolsManager.DefaultAllowedOrderTypesMask,
            Status            = TradeStatus.Trading, 
            ContractValue     = krakenSymbol.ContractSize,
        };

        // ListingTime is stored as the opening date's tick count (100-nanosecond units) and is
        // left unset when the date is missing.
        if (krakenSymbol.OpeningDate.HasValue)
            symbol.ListingTime = krakenSymbol.OpeningDate.Value.Ticks;

        return symbol;
    }
    
    /// <summary>
    /// Matching is exact and case-sensitive; only these two codes are renamed and everything else
    /// passes through unchanged.
    /// </summary>
    private static string NormalizeAsset(this string asset) => asset switch
    {
        "XBT" => "BTC",
        "XDG" => "DOGE",
        _     => asset
    };
}
