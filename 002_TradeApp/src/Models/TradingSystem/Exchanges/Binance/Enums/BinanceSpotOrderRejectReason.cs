/*
 * Reasons a Binance spot order can be rejected. Each member pairs with a Description string that
 * is separate from its name, and NONE takes 0, the type's default value. The reasons run from
 * UNKNOWN_INSTRUMENT (1) to STOP_PRICE_WOULD_TRIGGER_IMMEDIATELY (10).
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

public enum BinanceSpotOrderRejectReason
{
    [Description("")]
    NONE = 0,
    [Description("OrderRejectedWrongSymbol")]
    UNKNOWN_INSTRUMENT = 1,
    [Description("OrderRejectedMarketClosed")]
    MARKET_CLOSED = 2,
    [Description("OrderRejectedExceedQuantity")]
    PRICE_QTY_EXCEED_HARD_LIMITS = 3,
    [Description("OrderRejectedUnknownOrder")]
    UNKNOWN_ORDER = 4,
    /// <summary>
    /// This is the only member with an EnumMember. Its Value matches the member name, so
    /// EnumMember-aware and name-based serialization give the same text.
    /// </summary>
    [Description("OrderRejectedDuplicatedOrder")]
    [EnumMember(Value = "DUPLICATE_ORDER")]
    DUPLICATE_ORDER = 5,
    [Description("OrderRejectedWrongAccount")]
    UNKNOWN_ACCOUNT = 6,
    [Description("OrderRejectedInsufficientBalance")]
    INSUFFICIENT_BALANCE = 7,
    [Description("OrderRejectedInactiveAccount")]
    ACCOUNT_INACTIVE = 8,
    [Description("OrderRejectedAccountSettleDisabled")]
    ACCOUNT_CANNOT_SETTLE = 9,
    [Description("OrderRejectedStopPriceTriggered")]
    STOP_PRICE_WOULD_TRIGGER_IMMEDIATELY = 10
}
