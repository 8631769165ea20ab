/*
 * Maps Bybit REST order and position records onto the app's Order and Position models, looking up
 * the symbol in the exchange's SymbolStorage by name and symbol type. ToOrder logs and returns
 * null when the symbol is unknown or the converted order type is Invalid. ToPosition returns null
 * without logging for an unknown symbol or an empty position. Prices and position quantities go
 * through the symbol's GetLongPrice and GetLongQuantity.
 */
using System;
using static TradeApp.Core.ProgramCore;
using TradeApp.Models.Notification;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.Models.TradingSystem.Exchanges.Bybit.REST;
using TradeApp.TradingSystem.Interfaces;
using Braroro.Enums;

// ReSharper disable once CheckNamespace
namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Mappers;

static class BybitOrderMapper
{
    // ReSharper disable once SuggestBaseTypeForParameter
    public static Order ToOrder(this BybitOrder bybitOrder, IExchange exchange, SymbolType symbolType)
    {
        var symbol = exchange.SymbolStorage[bybitOrder.Symbol, symbolType];

        if (symbol == null)
        {
            LogManager.Logging(AppNotification.ExchangeOrderMissingSymbol, [exchange.Type, bybitOrder]);
            return null;
        }

        var orderType = BybitEnumConverters.ConvertOrderType(bybitOrder.OrderType, bybitOrder.StopOrderType, bybitOrder.Status, bybitOrder.ClientOrderId);
        var isTrigger = bybitOrder.Status == BybitOrderStatus.Triggered;

        // Buy maps to OrderSide 0 and any other side to 1. A missing Price or TriggerPrice becomes
        // 0 before scaling, and a missing filled quantity becomes 0.
        var data = new Order(bybitOrder.ClientOrderId, symbol, orderType, (OrderSide)(bybitOrder.Side == BybitOrderSide.Buy ? 0 : 1), bybitOrder.CreateTime)
        {
            ExchangeOrderID = bybitOrder.OrderId,
            ExecutedQuantity = bybitOrder.QuantityFilled ?? 0,
            Price = symbol.GetLongPrice(bybitOrder.Price ?? 0),
            Quantity = bybitOrder.Quantity,
            Status = BybitEnumConverters.ConvertOrderStatus(bybitOrder.Status, orderType),
            RejectReason = BybitEnumConverters.ConvertToRejectReason(bybitOrder.CancelType),
            RejectReasonOriginal = bybitOrder.CancelType != null ? bybitOrder.CancelType.Value.ToString() : null,
            StopPrice = symbol.GetLongPrice(bybitOrder.TriggerPrice ?? 0),
            UpdateTime = bybitOrder.UpdateTime,
            TimeInForce = BybitEnumConverters.ConvertTimeInForce(bybitOrder.TimeInForce),
            IsTrigger = isTrigger
        };

        // Фьючерсные TakeProfit - всегда с триггером
        if (data.Symbol.Type == SymbolType.Future && data.Type == OrderType.TakeProfit)
        {
            data.StopPrice = data.Price;
        }

        // Для рыночных покупок на споте пересчитываем quantity в базовую валюту по стоп-цене.
        if (symbolType == SymbolType.Spot && bybitOrder.Side == BybitOrderSide.Buy && bybitOrder.OrderType == BybitOrderType.Market)
        {
            if (data.StopPrice is not null)
            {
                var price = data.Symbol.GetRealPrice(data.StopPrice.Value);
                // For example, a quantity of 100 with a real stop price of 25 becomes 4.
                data.Quantity /= price;
            }
        }

        // The type check runs only after the order is fully built, so callers must be ready for a
        // null return from either this check or the symbol check.
        if (data.Type == OrderType.Invalid)
        {
            LogManager.Logging(AppNotification.ExchangeOrderNotSupportedType, [exchange.Type, bybitOrder]);
            return null;
        }

        return data;
    }

    public static Position ToPosition(this BybitPosition bybitPosition, IExchange exchange, SymbolType symbolType)
    {
        var symbol = exchange.SymbolStorage[bybitPosition.Symbol, symbolType];

        if (symbol == null)
            return null;

        // A position whose entry price is missing or zero and whose quantity is zero counts as no
        // position and is skipped.
        if ((bybitPosition.EntryPrice == null || bybitPosition.EntryPrice == 0) && bybitPosition.Quantity == decimal.Zero)
            return null;

        // Only Sell gives a negative sign; a missing side falls back to the default and stays
        // positive. For example, a Sell of size 2 becomes minus GetLongQuantity(2).
        var positionSide = bybitPosition.Side.GetValueOrDefault() == BybitPositionSide.Sell ? -1 : 1;
        var quantity = symbol.GetLongQuantity(bybitPosition.Quantity) * positionSide;

        var data = new Position(symbol)
        {
            EntryPrice = symbol.GetLongPrice(bybitPosition.EntryPrice!.Value),
            Quantity = quantity,
            UnrealizedPnl = bybitPosition.UnrealizedPnl ?? decimal.Zero,
            AdlRiskLevel = bybitPosition.ToAdlRiskLevel()
        };

        return data;
    }

    /// <summary>
    /// A missing or zero rank gives null; any other value is capped at 5, so 7 becomes 5 and 3
    /// stays 3.
    /// </summary>
    public static byte? ToAdlRiskLevel(this BybitPosition bybitPosition) =>
        bybitPosition.AdlRankIndicator is null or 0 ? null : Math.Min(bybitPosition.AdlRankIndicator.Value, (byte)5);
}
