/*
 * Maps order side, order type and order status between the Prop wire enums and the shared
 * application enums, with one switch expression per direction. Each switch sends any value it does
 * not list to a fallback instead of throwing: Sell for sides, Unknown or Invalid for types, and
 * None for statuses.
 */
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Enums;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro;

/// <summary>
/// Converts Prop contract enums into shared application enums.
/// </summary>
internal static class PropBraroroEnumConverter
{
    /// <summary>
    /// Converts an order side.
    /// </summary>
    internal static OrderSide ConvertOrderSide(PropBraroroOrderSide propBraroroOrderSide)
    {
        // Only Buy maps to Buy, so every other wire side, including an undefined numeric value, is
        // treated as Sell.
        return propBraroroOrderSide switch
        {
            PropBraroroOrderSide.Buy => OrderSide.Buy,
            _ => OrderSide.Sell
        };
    }

    /// <summary>
    /// Converts an order side to the wire representation.
    /// </summary>
    internal static PropBraroroOrderSide ConvertOrderSide(OrderSide orderSide)
    {
        // This is the same fallback in reverse: any shared side other than Buy goes out as Sell.
        return orderSide switch
        {
            OrderSide.Buy => PropBraroroOrderSide.Buy,
            _ => PropBraroroOrderSide.Sell
        };
    }

    /// <summary>
    /// Converts an order type to the Prop wire representation.
    /// </summary>
    internal static PropBraroroOrderType ConvertOrderType(OrderType orderType)
    {
        // StopMarket is sent as the wire's Stop. Shared types with no wire counterpart, such as
        // Invalid, become Unknown.
        return orderType switch
        {
            OrderType.Market => PropBraroroOrderType.Market,
            OrderType.Limit => PropBraroroOrderType.Limit,
            OrderType.StopLimit => PropBraroroOrderType.StopLimit,
            OrderType.StopMarket => PropBraroroOrderType.Stop,
            OrderType.StopLoss => PropBraroroOrderType.StopLoss,
            OrderType.TakeProfit => PropBraroroOrderType.TakeProfit,
            _ => PropBraroroOrderType.Unknown
        };
    }

    /// <summary>
    /// Converts a Prop order type.
    /// </summary>
    internal static OrderType ConvertOrderType(PropBraroroOrderType propBraroroOrderType)
    {
        // This is the inverse of the outbound mapping, so Stop comes back as StopMarket. Unknown
        // and unlisted wire values both become Invalid.
        return propBraroroOrderType switch
        {
            PropBraroroOrderType.Unknown => OrderType.Invalid,
            PropBraroroOrderType.Market => OrderType.Market,
            PropBraroroOrderType.Limit => OrderType.Limit,
            PropBraroroOrderType.Stop => OrderType.StopMarket,
            PropBraroroOrderType.StopLimit => OrderType.StopLimit,
            PropBraroroOrderType.TakeProfit => OrderType.TakeProfit,
            PropBraroroOrderType.StopLoss => OrderType.StopLoss,
            _ => OrderType.Invalid
        };
    }

    /// <summary>
    /// Converts a Prop order status.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(PropBraroroOrderStatus propBraroroOrderStatus)
    {
        // Wait and None both map to None, so a waiting order cannot be told apart from one with no
        // status. Completed is reported as Filled.
        return propBraroroOrderStatus switch
        {
            PropBraroroOrderStatus.None => OrderStatus.None,
            PropBraroroOrderStatus.Wait => OrderStatus.None,
            PropBraroroOrderStatus.Active => OrderStatus.Open,
            PropBraroroOrderStatus.Canceled => OrderStatus.Cancelled,
            PropBraroroOrderStatus.Completed => OrderStatus.Filled,
            PropBraroroOrderStatus.Reject => OrderStatus.Rejected,
            _ => OrderStatus.None
        };
    }
}
