/*
 * Converts Binance trade, user-trade and ticker payloads into the app's Tick, Trade and Ticker
 * models. The Tick overloads and the symbol-based ToTicker take an already resolved Symbol and
 * scale values with NumericUtility using its TickSizeCount and StepSizeCount. The user-trade
 * overloads and the exchange-based ToTicker first look the symbol up in the exchange's
 * SymbolStorage and return null when it is absent. All methods are extension methods, so callers
 * invoke them directly on the deserialized message.
 */
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Binance.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Binance.Socket;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;
using Braroro.Utils;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Mappers
{
    internal static class BinanceTradeMapper
    {
        public static Tick ToTick(this BinanceTradeMessage binanceTrade, Symbol symbol)
        {
            // Price is scaled with the symbol's TickSizeCount and quantity with StepSizeCount, so
            // the Tick holds longs rather than decimals.
            long price = NumericUtility.ToScaled(binanceTrade.Price, symbol.TickSizeCount);
            long quantity = NumericUtility.ToScaled(binanceTrade.Quantity, symbol.StepSizeCount);

            // A true IsBuyerMarketMaker (the seller was the aggressor) maps to Sell here; the three
            // ToTick overloads share this mapping, so change them together.
            return new Tick(symbol, price, quantity, binanceTrade.TradeTime, binanceTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
        }

        public static Tick ToTick(this BinanceFuturesTrade binanceTrade, Symbol symbol)
        {
            long price = NumericUtility.ToScaled(binanceTrade.Price, symbol.TickSizeCount);
            long quantity = NumericUtility.ToScaled(binanceTrade.Quantity, symbol.StepSizeCount);

            return new Tick(symbol, price, quantity, binanceTrade.TradeTime, binanceTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
        }

        public static Tick ToTick(this BinanceSpotTrade binanceTrade, Symbol symbol)
        {
            long price = NumericUtility.ToScaled(binanceTrade.Price, symbol.TickSizeCount);
            long quantity = NumericUtility.ToScaled(binanceTrade.Quantity, symbol.StepSizeCount);

            return new Tick(symbol, price, quantity, binanceTrade.TradeTime, binanceTrade.IsBuyerMarketMaker ? OrderSide.Sell : OrderSide.Buy);
        }

        public static Trade? ToTrade(this BinanceFuturesUserTrade binanceUserTrade, IExchange exchange, SymbolType type)
        {
            // The lookup key is fixed to SymbolType.Future, so a symbol registered only as spot
            // resolves to null here.
            Symbol? symbol = exchange.SymbolStorage[binanceUserTrade.Symbol, SymbolType.Future];

            if (symbol == null)
            {
                // A missing symbol is logged with the exchange type and the raw trade, and the
                // trade is then dropped by returning null.
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceUserTrade]);

                return null;
            }

            // Price and quantity go through the symbol's GetLongPrice and GetLongQuantity.
            // Commission is copied into Fee without scaling. The side comes from the futures Side
            // field via BinanceEnumConverters.
            return new Trade(symbol, symbol.GetLongPrice(binanceUserTrade.Price), symbol.GetLongQuantity(binanceUserTrade.Qty), binanceUserTrade.DateTime, BinanceEnumConverters.ConvertOrderSide(binanceUserTrade.Side))
            {
                Fee = binanceUserTrade.Commission
            };
        }

        public static Trade? ToTrade(this BinanceSpotUserTrade binanceUserTrade, IExchange exchange, SymbolType type)
        {
            // Same flow as the futures overload, but the lookup key is fixed to SymbolType.Spot.
            Symbol? symbol = exchange.SymbolStorage[binanceUserTrade.Symbol, SymbolType.Spot];

            if (symbol == null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, binanceUserTrade]);

                return null;
            }

            // Spot user trades carry a Buyer flag instead of a side: true maps to Buy and false to
            // Sell.
            return new Trade(symbol, symbol.GetLongPrice(binanceUserTrade.Price), symbol.GetLongQuantity(binanceUserTrade.Qty), binanceUserTrade.DateTime, binanceUserTrade.Buyer ? OrderSide.Buy : OrderSide.Sell)
            {
                Fee = binanceUserTrade.Commission
            };
        }

        public static Ticker? ToTicker(this BinanceTickerMessage binanceTicker, Symbol symbol)
        {
            // Only LastPrice is scaled to a long. Volume, trade count, change percent and best bid
            // and ask are passed as received, and the ticker is marked as a Snapshot.
            return new Ticker(
                symbol,
                NumericUtility.ToScaled(binanceTicker.LastPrice, symbol.TickSizeCount),
                binanceTicker.TotalQuoteAssetVolume,
                binanceTicker.TotalTrades,
                binanceTicker.PriceChangePercent,
                binanceTicker.BestBidPrice,
                binanceTicker.BestAskPrice,
                UpdateType.Snapshot
            );
        }

        public static Ticker? ToTicker(this BinanceTickerMessage binanceTicker, IExchange exchange, SymbolType type)
        {
            // Unlike ToTrade, an unknown symbol is not logged; the caller just gets null.
            Symbol? symbol = exchange.SymbolStorage[binanceTicker.Symbol, type];

            if (symbol != null)
            {
                return binanceTicker.ToTicker(symbol);
            }

            return null;
        }
    }
}
