/*
 * Maps Aster public trade and ticker messages, and REST user-trade records, into Tick, Ticker and
 * Trade. Public trades are scaled with the symbol's TickSizeCount and StepSizeCount through
 * ToScaled. User trades go through the symbol's GetLongPrice and GetLongQuantity and carry the
 * reported commission as Fee. An unknown symbol returns null, and the user-trade paths also log
 * it.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers
{
    internal static class AsterTradeMapper
    {
        public static Tick ToTick(this AsterTradeMessage asterTrade, Symbol symbol)
        {
            // IsBuyerMarketMaker true means the seller was the aggressor, so it maps to Sell.
            return new Tick(symbol,
                asterTrade.Price.ToScaled(symbol.TickSizeCount),
                asterTrade.Quantity.ToScaled(symbol.StepSizeCount),
                 asterTrade.TradeTime,
                asterTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
        }

        /// <summary>
        /// Applies the same mapping and side rule as the socket overload, to trades fetched over
        /// REST.
        /// </summary>
        public static Tick ToTick(this AsterTrade asterTrade, Symbol symbol)
        {
            return new Tick(symbol,
            asterTrade.Price.ToScaled(symbol.TickSizeCount),
            asterTrade.Quantity.ToScaled(symbol.StepSizeCount),
            asterTrade.TradeTime,
            asterTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
        }

        /// <summary>
        /// Fills only last price, quote volume, trade count and change percent, with the two
        /// remaining arguments null and the update flagged Snapshot. The last price is parsed at
        /// the tick-size scale and can come back null.
        /// </summary>
        public static Ticker? ToTicker(this AsterTickerMessage asterTicker, Symbol symbol)
        {
            return new Ticker(symbol,
                asterTicker.LastPrice.ParseNullableLongFromDecimal(symbol.TickSizeCount),
                asterTicker.TotalQuoteAssetVolume,
                asterTicker.TotalTrades,
                asterTicker.PriceChangePercent,
                null,
                null,
                UpdateType.Snapshot
            );
        }

        /// <summary>
        /// Resolves the symbol by name and the given market type. An unknown symbol returns null
        /// without logging.
        /// </summary>
        public static Ticker? ToTicker(this AsterTickerMessage asterTicker, IExchange exchange, SymbolType type)
        {
            var symbol = exchange.SymbolStorage[asterTicker.Symbol, type];

            if (symbol is not null)
            {
                return asterTicker.ToTicker(symbol);
            }

            return null;
        }

        /// <summary>
        /// Futures user trades take their side from the record's Side field, and the symbol lookup
        /// uses the futures market.
        /// </summary>
        public static Trade? ToTrade(this REST.Futures.AsterUserTrade asterTrade, IExchange exchange, SymbolType type)
        {
            var symbol = exchange.SymbolStorage[asterTrade.Symbol, SymbolType.Future];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterTrade]);
                return null;
            }

            return new Trade(symbol,
                symbol.GetLongPrice(asterTrade.Price),
                symbol.GetLongQuantity(asterTrade.Qty),
                asterTrade.DateTime,
                asterTrade.Side.ConvertOrderSide()
            )
            {
                Fee = asterTrade.Commission
            };
        }

        public static Trade? ToTrade(this REST.Spot.AsterUserTrade asterTrade, IExchange exchange, SymbolType type)
        {
            var symbol = exchange.SymbolStorage[asterTrade.Symbol, SymbolType.Spot];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterTrade]);
                return null;
            }

            // Spot user trades have no side field, so the Buyer flag decides between Buy and Sell.
            return new Trade(symbol,
                symbol.GetLongPrice(asterTrade.Price),
                symbol.GetLongQuantity(asterTrade.Qty),
                asterTrade.DateTime,
                asterTrade.Buyer ? OrderSide.Buy : OrderSide.Sell
            )
            {
                Fee = asterTrade.Commission
            };
        }
    }
}
