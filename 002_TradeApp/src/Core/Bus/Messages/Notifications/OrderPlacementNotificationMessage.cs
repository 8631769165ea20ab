namespace TradeApp.Core.Bus.Messages.Notifications;

/// <summary>
/// Уведомление о размещении заявки.
/// </summary>
internal readonly struct OrderPlacementNotificationMessage
{
    /// <param name="order">Новая заявка.</param>
    /// <param name="bestAskSnapshot">Лучшая цена SELL на момент размещения.</param>
    /// <param name="bestBidSnapshot">Лучшая цена BUY на момент размещения.</param>
    /// <param name="orderBookReadySnapshot">Готовность стакана на момент размещения.</param>
    public OrderPlacementNotificationMessage(
        TradeApp.Models.TradingSystem.Order order,
        long bestAskSnapshot,
        long bestBidSnapshot,
        bool orderBookReadySnapshot)
    {
        Order = order;
        BestAskSnapshot = bestAskSnapshot;
        BestBidSnapshot = bestBidSnapshot;
        OrderBookReadySnapshot = orderBookReadySnapshot;
    }

    public TradeApp.Models.TradingSystem.Order Order { get; init; }

    /// <summary>
    /// Captured when the order was placed, so handlers see the book as it was, not as it is on
    /// delivery.
    /// </summary>
    public long BestAskSnapshot { get; init; }

    public long BestBidSnapshot { get; init; }

    /// <summary>
    /// When false, the two best-price snapshots may not reflect a ready book, so check it before
    /// using them.
    /// </summary>
    public bool OrderBookReadySnapshot { get; init; }
}
