/*
 * Keeps running counts for one symbol's tickers, order book and trades subscriptions and turns
 * them into the flag byte of a subscribe request. Apply adds a signed delta to one count. ToFlags
 * sets a bit for each count above zero, so a subscription stays on until as many removals as
 * additions have been applied.
 */
using System;
using TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Clients;

internal sealed class SubscriptionState
{
    private int tickersSubscriptionCount;
    private int orderBookSubscriptionDepth;
    private int tradesSubscriptionDepth;

    public int OrderBookSubscriptionDepth
    {
        get => orderBookSubscriptionDepth;
        set => orderBookSubscriptionDepth = value;
    }

    public int TradesSubscriptionDepth
    {
        get => tradesSubscriptionDepth;
        set => tradesSubscriptionDepth = value;
    }

    public void Apply(SubscriptionType subsriptionType, int delta)
    {
        switch (subsriptionType)
        {
            case SubscriptionType.Tickers:
                // Clamped at zero. A count of 1 with delta -2 ends at 0, not -1, so one later
                // addition turns the flag back on.
                tickersSubscriptionCount = Math.Max(0, tickersSubscriptionCount + delta);
                break;
            case SubscriptionType.OrderBook:
                OrderBookSubscriptionDepth = Math.Max(0, OrderBookSubscriptionDepth + delta);
                break;
            case SubscriptionType.Trades:
                TradesSubscriptionDepth = Math.Max(0, TradesSubscriptionDepth + delta);
                break;
        }
    }

    public byte ToFlags()
    {
        byte flags = 0;
        if (tickersSubscriptionCount > 0)
        {
            flags |= PropMarketDataProtocol.SecuritySubscriptionFlag;
        }

        if (OrderBookSubscriptionDepth > 0)
        {
            flags |= PropMarketDataProtocol.MarketDepthSubscriptionFlag;
        }

        if (TradesSubscriptionDepth > 0)
        {
            flags |= PropMarketDataProtocol.TickSubscriptionFlag;
        }

        return flags;
    }
}
