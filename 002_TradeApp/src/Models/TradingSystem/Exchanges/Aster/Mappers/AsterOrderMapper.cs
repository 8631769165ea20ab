/*
 * Converts Aster spot and futures order, position and order-event payloads into the app's Order,
 * Position, Trade and OrderUpdates models. Each conversion first resolves the symbol through the
 * exchange's SymbolStorage by name and market type and returns null when it is unknown; order
 * conversions log that case, position conversions do not. Prices, and the quantities of trades and
 * positions, become long values through the symbol's GetLongPrice and GetLongQuantity, while order
 * quantities are copied as given. Orders whose type converts to OrderType.Invalid are logged with
 * the raw payload and returned as null, so callers must handle null.
 */
using System;
using System.Globalization;
using TradeApp.Core;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.REST.Spot;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Futures;
using TradeApp.Models.TradingSystem.Exchanges.Aster.Socket.Spot;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Mappers
{
    internal static class AsterOrderMapper
    {
        /// <summary>
        /// Spot orders get their type from the Aster type together with the client order id. A
        /// missing stop price is scaled as 0.
        /// </summary>
        public static Order? ToOrder(this AsterSpotOrder asterOrder, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterOrder.Symbol, SymbolType.Spot];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterOrder]);
                return null;
            }

            Order result = new(
                asterOrder.ClientOrderId,
                symbol,
                asterOrder.Type.ConvertOrderType(asterOrder.ClientOrderId),
                asterOrder.Side.ConvertOrderSide(),
                asterOrder.CreateTime
            )
            {
                ExchangeOrderID = asterOrder.Id.ToString(CultureInfo.InvariantCulture),
                ExecutedQuantity = asterOrder.QuantityFilled,
                Price = symbol.GetLongPrice(asterOrder.Price),
                Quantity = asterOrder.Quantity,
                Status = asterOrder.Status.ConvertOrderStatus(),
                StopPrice = symbol.GetLongPrice(asterOrder.StopPrice ?? 0),
                UpdateTime = asterOrder.UpdateTime
            };

            // The type is checked only after the whole order is built; an unsupported type
            // discards it.
            if (result.Type == OrderType.Invalid)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, asterOrder]);
                return null;
            }

            return result;
        }

        public static Order? ToOrder(this AsterFuturesOrder asterOrder, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterOrder.Symbol, SymbolType.Future];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterOrder]);
                return null;
            }

            Order result = new(
                asterOrder.ClientOrderId,
                symbol,
                OrderType.Invalid,
                asterOrder.Side == AsterOrderSide.BUY ? OrderSide.Buy : OrderSide.Sell,
                asterOrder.CreateTime
            )
            {
                ExchangeOrderID = asterOrder.Id.ToString(CultureInfo.InvariantCulture),
                ExecutedQuantity = asterOrder.LastFilledQuantity,
                Price = asterOrder.Price == 0 ? null : symbol.GetLongPrice(asterOrder.Price),
                Quantity = asterOrder.Quantity,
                Status = asterOrder.Status.ConvertOrderStatus(),
                StopPrice = symbol.GetLongPrice(asterOrder.StopPrice ?? 0),
                UpdateTime = asterOrder.UpdateTime,
                IsPositionClose = asterOrder.ClosePosition,
                TimeInForce = asterOrder.TimeInForce.ConvertTimeInForce()
            };

            // Converting the futures type needs the order's quantity, so it runs after the
            // initializer has set Quantity; the constructor was given Invalid until then.
            result.Type = asterOrder.Type.ConvertOrderType(result.Quantity);

            if (result.Type == OrderType.Invalid)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, asterOrder]);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Socket position updates are mapped as they arrive, including empty ones. An unknown
        /// symbol yields null without logging.
        /// </summary>
        public static Position? ToPosition(this AsterFuturesPositionMessage asterPosition, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterPosition.Symbol, SymbolType.Future];

            if (symbol is null)
            {
                return null;
            }

            Position position = new(symbol)
            {
                EntryPrice = symbol.GetLongPrice(asterPosition.EntryPrice),
                Quantity = symbol.GetLongQuantity(asterPosition.Quantity),
                UnrealizedPnl = asterPosition.UnrealizedPnl
            };

            return position;
        }

        public static Position? ToPosition(this AsterFuturesPosition asterPosition, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterPosition.Symbol, SymbolType.Future];

            if (symbol is null)
            {
                return null;
            }

            // A REST position with zero entry price and zero quantity counts as no position and is
            // skipped. A non-zero value in either field still produces one.
            if (asterPosition.EntryPrice == 0 && asterPosition.Quantity == 0)
            {
                return null;
            }

            Position position = new(symbol)
            {
                EntryPrice = symbol.GetLongPrice(asterPosition.EntryPrice),
                Quantity = symbol.GetLongQuantity(asterPosition.Quantity),
                UnrealizedPnl = asterPosition.UnrealizedPnl
            };

            return position;
        }

        /// <summary>
        /// Builds the order state and, for TRADE execution events only, the single fill that the
        /// event reports.
        /// </summary>
        public static OrderUpdates? ToOrderUpdate(this AsterSpotOrderMessage asterOrder, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterOrder.Symbol, SymbolType.Spot];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterOrder]);
                return null;
            }

            var side = asterOrder.Side.ConvertOrderSide();

            var clientOrderId = asterOrder.ClientOrderId;

            Order resultOrder = new(
                    clientOrderId,
                    symbol,
                    asterOrder.Type.ConvertOrderType(clientOrderId),
                    side,
                    asterOrder.CreateTime
                )
            {
                ExchangeOrderID = asterOrder.Id.ToString(CultureInfo.InvariantCulture),
                ExecutedQuantity = asterOrder.QuantityFilled,
                Price = symbol.GetLongPrice(asterOrder.Price),
                Quantity = asterOrder.Quantity,
                Status = asterOrder.Status.ConvertOrderStatus(),
                StopPrice = asterOrder.StopPrice == 0 ? null : symbol.GetLongPrice(asterOrder.StopPrice),
                UpdateTime = asterOrder.UpdateTime
            };

            Trade? resultTrade = null;
            if (asterOrder.ExecutionType == (AsterExecutionType.TRADE))
            {
                // The fee is handled by which end of the pair name the fee asset matches, ignoring
                // case. A base-asset fee (the symbol starts with it) is taken off the filled
                // quantity, and a quote-asset fee (the symbol ends with it) goes into Fee. For
                // example, symbol ABCUSDT with fee asset ABC, a fill of 10 and a fee of 0.01 gives
                // a trade quantity of 9.99 and Fee 0. A fee in any other asset leaves the quantity
                // unchanged and Fee at 0.
                var feeBase = asterOrder.Symbol.StartsWith(asterOrder.FeeAsset, StringComparison.OrdinalIgnoreCase) ? asterOrder.Fee : 0;
                var feeQuote = asterOrder.Symbol.EndsWith(asterOrder.FeeAsset, StringComparison.OrdinalIgnoreCase) ? asterOrder.Fee : 0;
                resultTrade = new Trade(symbol,
                    symbol.GetLongPrice(asterOrder.LastPriceFilled),
                    symbol.GetLongQuantity(asterOrder.LastQuantityFilled - feeBase),
                    asterOrder.UpdateTime,
                    side)
                {
                    Fee = feeQuote,
                };
            }

            // This check comes after the trade is built, so an unsupported order type drops the
            // trade as well.
            if (resultOrder.Type == OrderType.Invalid)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, asterOrder]);
                return null;
            }

            return new(resultOrder, resultTrade);
        }

        public static OrderUpdates? ToOrderUpdate(this AsterFuturesOrderDataMessage asterOrder, IExchange exchange)
        {
            Symbol? symbol = exchange.SymbolStorage[asterOrder.Symbol, SymbolType.Future];

            if (symbol is null)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, asterOrder]);
                return null;
            }

            var side = asterOrder.Side.ConvertOrderSide();
            // The event's UpdateTime serves as the order's creation time, and ExecutedQuantity
            // takes the accumulated filled amount.
            Order resultOrder = new(
                    asterOrder.ClientOrderId,
                    symbol,
                    OrderType.Invalid,
                    side,
                    asterOrder.UpdateTime
                )
            {
                ExchangeOrderID = asterOrder.OrderId.ToString(CultureInfo.InvariantCulture),
                ExecutedQuantity = asterOrder.AccumulatedQuantityOfFilledTrades,
                Price = asterOrder.Price == 0 ? null : symbol.GetLongPrice(asterOrder.Price),
                Quantity = asterOrder.Quantity,
                Status = asterOrder.Status.ConvertOrderStatus(),
                StopPrice = symbol.GetLongPrice(asterOrder.StopPrice),
                UpdateTime = asterOrder.UpdateTime,
                IsPositionClose = asterOrder.ClosePosition,
                TimeInForce = asterOrder.TimeInForce.ConvertTimeInForce()
            };

            resultOrder.Type = asterOrder.Type.ConvertOrderType(resultOrder.Quantity);
            Trade? resultTrade = null;
            // Both TRADE and CALCULATED executions produce a trade. Its state is Liquidation for
            // LIQUIDATION orders, otherwise ADL when the client id starts with "adl_autoclose"
            // (any case), otherwise Normal. The liquidation check wins when both match.
            if (asterOrder.ExecutionType == AsterExecutionType.TRADE || asterOrder.ExecutionType == AsterExecutionType.CALCULATED)
            {
                var tradeState = TradeStateEnum.Normal;
                if (asterOrder.Type == AsterFuturesOrderType.LIQUIDATION)
                {
                    tradeState = TradeStateEnum.Liquidation;

                }
                else if (asterOrder.ClientOrderId.StartsWith("adl_autoclose", StringComparison.OrdinalIgnoreCase))
                {
                    tradeState = TradeStateEnum.ADL;
                }

                // Unlike the spot event, the fee is copied as reported and the quantity is not
                // adjusted.
                resultTrade = new Trade(symbol,
                    symbol.GetLongPrice(asterOrder.PriceLastFilledTrade),
                    symbol.GetLongQuantity(asterOrder.QuantityOfLastFilledTrade),
                    asterOrder.UpdateTime,
                    side)
                {
                    Fee = asterOrder.Fee,
                    TradeState = tradeState
                };
            }

            if (resultOrder.Type == OrderType.Invalid)
            {
                ProgramCore.LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, asterOrder]);
                return null;
            }

            return new(resultOrder, resultTrade);
        }
    }
}
