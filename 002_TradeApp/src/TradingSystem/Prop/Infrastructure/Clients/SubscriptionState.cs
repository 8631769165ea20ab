/*
 * Holds an immutable pair of order book and trade consumer counts. Add and Remove return new
 * instances instead of changing this one, and Flags turns the counts into a byte.
 */
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Clients;

internal sealed class SubscriptionState
{
    internal SubscriptionState()
    {
    }

    private SubscriptionState(
        int orderBookConsumers,
        int tradeConsumers)
    {
        OrderBookConsumers = orderBookConsumers;
        TradeConsumers = tradeConsumers;
    }

    internal int OrderBookConsumers { get; }

    internal int TradeConsumers { get; }

    /// <summary>
    /// Bit 2 is set when either count is positive, bit 4 for order books and bit 8 for trades. For
    /// example, counts (1, 0) give 2|4 = 6, (1, 3) give 14, and (0, 0) give 0.
    /// </summary>
    internal byte Flags =>
        (byte)((OrderBookConsumers > 0 || TradeConsumers > 0
            ? 2
            : 0)
        | (OrderBookConsumers > 0
            ? 4
            : 0)
        | (TradeConsumers > 0
            ? 8
            : 0));

    /// <summary>
    /// Adds one to each type named in the flags, so passing both types adds one to both. The
    /// checked addition throws OverflowException at int.MaxValue.
    /// </summary>
    internal SubscriptionState Add(SubscriptionType subscriptionTypes)
    {
        return new SubscriptionState(
            (subscriptionTypes & SubscriptionType.OrderBook) != 0
                ? checked(OrderBookConsumers + 1)
                : OrderBookConsumers,
            (subscriptionTypes & SubscriptionType.Trades) != 0
                ? checked(TradeConsumers + 1)
                : TradeConsumers);
    }

    /// <summary>
    /// Counts never go below zero: a type that was not requested, or is already at zero, stays
    /// unchanged. removedAny is false only when neither type changed, and a new equal instance is
    /// still returned in that case.
    /// </summary>
    internal SubscriptionState Remove(
        SubscriptionType subscriptionTypes,
        out bool removedAny)
    {
        var hadOrderBook =
            (subscriptionTypes & SubscriptionType.OrderBook) != 0
            && OrderBookConsumers > 0;
        var hadTrades =
            (subscriptionTypes & SubscriptionType.Trades) != 0
            && TradeConsumers > 0;

        removedAny = hadOrderBook || hadTrades;

        return new SubscriptionState(
            hadOrderBook ? OrderBookConsumers - 1 : OrderBookConsumers,
            hadTrades ? TradeConsumers - 1 : TradeConsumers);
    }
}
