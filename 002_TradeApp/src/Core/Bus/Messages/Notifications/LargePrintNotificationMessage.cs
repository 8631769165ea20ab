/*
 * Record sent on the bus for a large print on one Symbol. It carries the quantity, its USD value,
 * the price range and the linked DomViewModel.
 */
namespace TradeApp.Core.Bus.Messages.Notifications;

internal sealed record LargePrintNotificationMessage
{
    public LargePrintNotificationMessage(long quantity, long quantityInUSD, long minPrice, long maxPrice, TradeApp.Models.TradingSystem.Symbol symbol, TradeApp.ViewModels.Docking.Documents.DomViewModel dom)
    {
        Quantity = quantity;
        QuantityInUSD = quantityInUSD;
        MinPrice = minPrice;
        MaxPrice = maxPrice;
        Symbol = symbol;
        Dom = dom;
    }

    public long Quantity { get; init; }

    /// <summary>
    /// Unlike VolumeInMoney in the big-volume message, which is an Int128, this amount is a plain
    /// long.
    /// </summary>
    public long QuantityInUSD { get; init; }

    /// <summary>
    /// MinPrice and MaxPrice are stored as given, and the constructor does not check their order.
    /// </summary>
    public long MinPrice { get; init; }

    public long MaxPrice { get; init; }

    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }

    public TradeApp.ViewModels.Docking.Documents.DomViewModel Dom { get; init; }
}
