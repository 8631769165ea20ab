using TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
using TradeApp.TradingSystem.Interfaces.Data;
using Braroro.Enums;
using Braroro.Utils;
using TradeApp.Models.TradingSystem.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit;

/// <summary>
/// Variouse converters
/// </summary>
internal static class BybitEnumConverters
{
    #region Converters

    /// <summary>
    /// Представление категории Bybit для типа символа
    /// </summary>
    /// <param name="symbolType">Тип символа</param>
    /// <returns>BybitCategory</returns>
    internal static BybitCategory ConvertCategory(this SymbolType symbolType)
    {
        // Any symbol type other than Spot or Future falls back to the spot category.
        return symbolType switch
        {
            SymbolType.Spot => BybitCategory.spot,
            SymbolType.Future => BybitCategory.linear,
            _ => BybitCategory.spot,
        };
    }

    /// <summary>
    /// Конвертер аккаунта Bybit
    /// </summary>
    /// <param name="bybitCategory">Аккаунт Bybit</param>
    /// <returns>Тип аккаунта</returns>
    internal static SymbolType ConvertCategory(BybitCategory bybitCategory)
    {
        // Unknown categories map back to Spot, so the round trip is lossy for anything but spot
        // and linear.
        return bybitCategory switch
        {
            BybitCategory.spot => SymbolType.Spot,
            BybitCategory.linear => SymbolType.Future,
            _ => SymbolType.Spot,
        };
    }

    /// <summary>
    /// Конвертер биржевого статуса ордера в перечисление статуса ордера
    /// </summary>
    /// <param name="bybitStatus">Bybit статус</param>
    /// <param name="orderType">Тип ордера</param>
    /// <returns>Перечисление статуса ордера</returns>
    internal static OrderStatus ConvertOrderStatus(BybitOrderStatus bybitStatus, OrderType orderType)
    {
        // Triggered counts as filled and Untriggered as open, so conditional orders only report
        // their final state after triggering.
        return bybitStatus switch
        {
            BybitOrderStatus.Filled or BybitOrderStatus.Triggered => OrderStatus.Filled,
            BybitOrderStatus.Created or BybitOrderStatus.New or BybitOrderStatus.PartiallyFilled
            or BybitOrderStatus.Untriggered or BybitOrderStatus.Active => OrderStatus.Open,
            BybitOrderStatus.Rejected => OrderStatus.Rejected,
            BybitOrderStatus.Deactivated => OrderStatus.Cancelled,
            BybitOrderStatus.Cancelled => OrderStatus.Cancelled,
            BybitOrderStatus.PartiallyFilledCanceled => orderType == OrderType.Market || orderType == OrderType.StopMarket ? OrderStatus.Filled : OrderStatus.Cancelled,
            _ => OrderStatus.None,
        };
    }

    /// <summary>
    /// Конвертер Bybit типа ордера в перечисление типов ордеров
    /// </summary>
    internal static OrderType ConvertOrderType(BybitOrderType bybitType, BybitStopOrderType? bybitStopType, BybitOrderStatus bybitStatus = BybitOrderStatus.New, string orderId = "" )
    {
        // В Bybit v5 типы TP/SL игнорируются, когда Conditional order 

        if (bybitStopType == BybitStopOrderType.TakeProfit)
            return OrderType.TakeProfit;
        else if (bybitStopType == BybitStopOrderType.StopLoss)
            return OrderType.StopLoss;
        else if (bybitStopType == BybitStopOrderType.tpslOrder && !string.IsNullOrWhiteSpace(orderId))
        {
            // Пришел стоп с типом заказа тейк-профита/стоп-лосса. Это произошло, когда стоп срабатывает по касанию, а стоп-лимит не выставлен
            if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(orderId))
                return OrderType.TakeProfit;
            else if (TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderStopLoss(orderId))
                return OrderType.StopLoss;
            else
                return OrderType.Limit;
        }

        // Stop type takes precedence over the order type, so TakeProfit and StopLoss never reach
        // these checks.
        if (bybitType == BybitOrderType.Limit && bybitStopType == BybitStopOrderType.Stop)
        {
            // A limit stop order counts as stop-limit only while untriggered or just triggered; in
            // any other status it is treated as an ordinary limit order.
            if (bybitStatus == BybitOrderStatus.Untriggered || bybitStatus == BybitOrderStatus.Triggered)
                return OrderType.StopLimit;
            else
                return OrderType.Limit;
        }
        else
        if (bybitType == BybitOrderType.Market && bybitStopType == BybitStopOrderType.Stop)
        {
            // A filled stop-market order is reported as Market; until it fills it stays
            // StopMarket.
            if (bybitStatus == BybitOrderStatus.Filled)
                return OrderType.Market;
            else
                return OrderType.StopMarket;
        }
        else if (bybitType == BybitOrderType.Market && bybitStopType is null or BybitStopOrderType.UNKNOWN)
        {
            return OrderType.Market;
        }
        else if (bybitType == BybitOrderType.Limit && (bybitStopType is null or BybitStopOrderType.UNKNOWN))
        {
            // A plain limit order may still be a take-profit placed by the strategy handler,
            // recognised by its order id; an empty id skips the lookup.
            if (!string.IsNullOrWhiteSpace(orderId) && TradeApp.TradingSystem.TradingCore.TradingSystem.StrategicOrderHandler.IsOrderTakeProfit(orderId))
                return OrderType.TakeProfit;
            return OrderType.Limit;
        }
        else
            return OrderType.Invalid;
    }

    /// <summary>
    /// Конвертер биржевого типожа торговли в перечисление типов торговли
    /// </summary>
    /// <param name="tradeType">Тип торговли</param>
    /// <returns>Перечисление типов торговли</returns>
    internal static TradeStateEnum ConvertToTradeState(BybitTradeType? tradeType)
        => tradeType.HasValue ? tradeType switch
        {
            BybitTradeType.AdlTrade => TradeStateEnum.ADL,
            BybitTradeType.BustTrade => TradeStateEnum.Liquidation,
            _ => TradeStateEnum.Normal,
        } : TradeStateEnum.Normal;

    /// <summary>
    /// Конвертер биржевого типа интервала к перечислению типов интервалов
    /// </summary>
    /// <param name="intervalType">Биржевой тип интервала</param>
    /// <returns>KlineIntervalType</returns>
    internal static KlineIntervalType ConvertToKlineIntervalType(BybitKlineIntervalType intervalType)
        => (KlineIntervalType)intervalType;

    /// <summary>
    /// Конвертер типа интервала к биржевому типу интервала
    /// </summary>
    /// <param name="intervalType">Тип интервала</param>
    /// <returns>BybitKlineIntervalType</returns>
    internal static BybitKlineIntervalType ConvertToKlineIntervalType(this KlineIntervalType intervalType)
        => (BybitKlineIntervalType)intervalType;

    /// <summary>
    /// Конвертер аккаунта Bybit в перечисление типа аккаунтов
    /// </summary>
    /// <param name="accountType">Биржевой тип аккаунта</param>
    /// <returns>Перечисление типа аккаунтов</returns>
    internal static AssetType ConvertToAssetType(BybitAccountType accountType)
    => accountType switch
    {
        BybitAccountType.SPOT => AssetType.Spot,
        BybitAccountType.CONTRACT => AssetType.Future,
        _ => AssetType.Unified,
    };

    /// <summary>
    /// PostOnly maps to GTX; any other value, including unknown ones, defaults to GTC. The reverse
    /// converter below mirrors this.
    /// </summary>
    internal static TimeInForce ConvertTimeInForce(BybitTimeInForce bybitTimeInForce)
        => bybitTimeInForce switch
        {
            BybitTimeInForce.PostOnly => TimeInForce.GTX,
            BybitTimeInForce.FOK => TimeInForce.FOK,
            BybitTimeInForce.IOC => TimeInForce.IOC,
            _ => TimeInForce.GTC
        };

    internal static BybitTimeInForce ConvertTimeInForce(TimeInForce timeInForce)
        => timeInForce switch
        {
            TimeInForce.GTX => BybitTimeInForce.PostOnly,
            TimeInForce.FOK => BybitTimeInForce.FOK,
            TimeInForce.IOC => BybitTimeInForce.IOC,
            _ => BybitTimeInForce.GTC
        };

    internal static OrderRejectReason ConvertToRejectReason(BybitCancelType? cancelType)
    {
        // Missing cancel type returns Unknown quietly rather than logging.
        if (!cancelType.HasValue)
        {
            // На виртуалках часто происходит, так как новый параметр CancelReason 
            // Поэтому не стоит спамить лог ошибкой
            return OrderRejectReason.Unknown;
        }

        OrderRejectReason rejectReason = cancelType switch
        {
            // https://bybit-exchange.github.io/docs/changelog/v5#order-rejection
            // Account:  Order rejected by Bybit's dynamic deleveraging system due to insufficient balance.
            BybitCancelType.CancelByCannotAffordOrderCost => OrderRejectReason.InsufficientBalance,
            _ => OrderRejectReason.Unknown
        };
        return rejectReason;
    }

    #endregion
}
