/*
 * Translates between OKX exchange enums and the app's trading enums in both directions, using
 * switch expressions and casts. Unmatched values fall back to a default such as SPOT, GTC, None or
 * Invalid, except the OKX-to-SymbolType mapping, which returns null. Order type resolution first
 * asks the IStrategicOrderHandler whether an order ID is a known stop loss or take profit, and
 * only then looks at the trigger and price fields.
 */
using Braroro.Enums;

using TradeApp.Models.TradingSystem.Enums;
using TradeApp.Models.TradingSystem.Exchanges.OKX.Enums;
using TradeApp.TradingSystem.Interfaces;

namespace TradeApp.Models.TradingSystem.Exchanges.OKX;

internal static class OKXEnumConverters
{
    /// <summary>
    /// isExpire only matters for Future, choosing FUTURES when true and SWAP when false; any other
    /// symbol type falls back to SPOT.
    /// </summary>
    internal static OKXInstrumentType ConvertSymbolType(SymbolType symbolType, bool isExpire) => symbolType switch
    {
        SymbolType.Spot  => OKXInstrumentType.SPOT,
        SymbolType.Future => isExpire ? OKXInstrumentType.FUTURES : OKXInstrumentType.SWAP,
        _                 => OKXInstrumentType.SPOT
    };

    /// <summary>
    /// SWAP and FUTURES both collapse to Future, so the isExpire distinction is lost on the way
    /// back; unmapped types return null rather than a default.
    /// </summary>
    internal static SymbolType? ConvertSymbolType(this OKXInstrumentType okxSymbolType) => okxSymbolType switch
    {
          OKXInstrumentType.SPOT  => SymbolType.Spot,
          OKXInstrumentType.SWAP  => SymbolType.Future,
          OKXInstrumentType.FUTURES    => SymbolType.Future,
          _ => null
    };

    /// <summary>
    /// This is a plain cast, so it relies on both interval enums sharing the same numeric values;
    /// an unmatched value passes through unchecked as an undefined member.
    /// </summary>
    internal static OKXKlineIntervalType ConvertToKlineIntervalType(KlineIntervalType intervalType)
        => (OKXKlineIntervalType)intervalType;

    internal static KlineIntervalType ConvertToKlineIntervalType(OKXKlineIntervalType intervalType)
        => (KlineIntervalType)intervalType;

    /// <summary>
    /// effective counts as Filled and partially_filled stays Open; any other state yields None.
    /// </summary>
    internal static OrderStatus ConvertOrderStatus(this OKXOrderState okxStatus) => okxStatus switch
    {
        OKXOrderState.filled            => OrderStatus.Filled,
        OKXOrderState.live              => OrderStatus.Open,
        OKXOrderState.partially_filled  => OrderStatus.Open,
        OKXOrderState.canceled          => OrderStatus.Cancelled,
        OKXOrderState.effective         => OrderStatus.Filled,
        _                               => OrderStatus.None 
    };

    internal static OrderStatus ConvertAlgoOrderStatus(this OKXAlgoOrderState okxStatus) => okxStatus switch
    {
        OKXAlgoOrderState.effective            => OrderStatus.Filled,
        OKXAlgoOrderState.live                 => OrderStatus.Open,
        OKXAlgoOrderState.partially_effective  => OrderStatus.Open,
        OKXAlgoOrderState.canceled             => OrderStatus.Cancelled,
        _                                      => OrderStatus.None 
    };
    
    internal static OrderType ConvertOrderType(
        IStrategicOrderHandler soh,
        OKXOrderType okxType,
        OKXOrderSource orderSource,
        decimal?    slTrigger,
        decimal?    tpTrigger,
        decimal?    orderPrice,
        string      orderId = "")
    {
        // The handler lookup runs first, so a conditional order it knows as a stop loss wins over
        // the trigger fields. Otherwise slTrigger 100 with orderPrice null gives StopMarket,
        // orderPrice 99 gives StopLimit, and no slTrigger gives StopMarket.
        if (okxType == OKXOrderType.conditional)
        {
            if (!string.IsNullOrWhiteSpace(orderId) && soh.IsOrderStopLoss(orderId, true))
                return OrderType.StopLoss;
            
            if (slTrigger.HasValue)
            {
                if (!orderPrice.HasValue)
                    return OrderType.StopMarket;

                return OrderType.StopLimit;
            }

            return OrderType.StopMarket;
        }

        if (okxType == OKXOrderType.limit)
        {
            // TakeProfit needs all three conditions: a non-blank ID, an SLTPOrder source and the
            // handler's confirmation. The default blank orderId always falls through to Limit.
            if (!string.IsNullOrWhiteSpace(orderId) && orderSource == OKXOrderSource.SLTPOrder && soh.IsOrderTakeProfit(orderId, true))
                return OrderType.TakeProfit;
            
            return OrderType.Limit;
        }
        
        // These OKX types carry the time in force, which ConvertTimeInForce reads back, so as
        // order types they count as limits.
        if (okxType is OKXOrderType.post_only or OKXOrderType.fok or OKXOrderType.ioc)
            return OrderType.Limit;
        
        if (okxType == OKXOrderType.market)
            return OrderType.Market;
        
        return OrderType.Invalid;
    }

    /// <summary>
    /// A slOrderPrice of -1 is treated like a missing price: slTrigger 50 with price -1 gives
    /// StopMarket, while price 49 gives StopLimit. Types other than trigger and conditional give
    /// Invalid.
    /// </summary>
    internal static OrderType ConvertAlgoOrderType(IStrategicOrderHandler soh,
                                                   OKXAlgoOrderType okxType,
                                                   decimal? slTrigger,
                                                   decimal? slOrderPrice,
                                                   string orderId = "") =>
        okxType switch
        {
            OKXAlgoOrderType.trigger or OKXAlgoOrderType.conditional => 
                // Find stop loss order type
                !string.IsNullOrWhiteSpace(orderId) && soh.IsOrderStopLoss(orderId, true) ? OrderType.StopLoss :
                slTrigger.HasValue ?
                    !slOrderPrice.HasValue || slOrderPrice == (-1) 
                        ? OrderType.StopMarket 
                        : OrderType.StopLimit : OrderType.StopMarket, 
            _ => OrderType.Invalid
        };

    /// <summary>
    /// Only exact string codes match; null, blank or unlisted codes give Unknown.
    /// </summary>
    internal static OKXOrderSource ConvertOrderSource(this string source)
    {
        if (string.Equals(source, "6", StringComparison.OrdinalIgnoreCase))
            return OKXOrderSource.TriggerOrder;
        
        if (string.Equals(source, "7", StringComparison.OrdinalIgnoreCase))
            return OKXOrderSource.SLTPOrder;
        
        if (string.Equals(source, "13", StringComparison.OrdinalIgnoreCase))
            return OKXOrderSource.AlgoOrder;
        
        if (string.Equals(source, "25", StringComparison.OrdinalIgnoreCase))
            return OKXOrderSource.TrailingStopOrder;
        
        return OKXOrderSource.Unknown;
    }
    
    /// <summary>
    /// Any side other than buy, including undefined values, maps to Sell.
    /// </summary>
    internal static OrderSide ConvertOrderSide(this OKXOrderSide okxOrderSide) => 
        okxOrderSide == OKXOrderSide.buy ? OrderSide.Buy : OrderSide.Sell;

    /// <summary>
    /// Types that carry no time in force, such as market or conditional, read as GTC.
    /// </summary>
    internal static TimeInForce ConvertTimeInForce(this OKXOrderType okxTimeInForce) => okxTimeInForce switch
    {
        OKXOrderType.post_only => TimeInForce.GTX,
        OKXOrderType.fok       => TimeInForce.FOK,
        OKXOrderType.ioc       => TimeInForce.IOC,
        _                      => TimeInForce.GTC
    };

    /// <summary>
    /// GTC and any other value map back to limit.
    /// </summary>
    internal static OKXOrderType ConvertTimeInForce(TimeInForce timeInForce) => timeInForce switch
    {
        TimeInForce.GTX => OKXOrderType.post_only,
        TimeInForce.FOK => OKXOrderType.fok,
        TimeInForce.IOC => OKXOrderType.ioc,
        _               => OKXOrderType.limit
    };
}
