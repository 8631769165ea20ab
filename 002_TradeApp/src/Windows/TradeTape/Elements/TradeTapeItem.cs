using System.Runtime.InteropServices;
using Braroro.Enums;

namespace TradeApp.Windows.TradeTape.Elements;

/// <summary>
/// Immutable value stored in the feed's ring; rows change only by replacing them with a new item.
/// </summary>
[StructLayout(LayoutKind.Auto)]
internal readonly struct TradeTapeItem
{
    #region Constructors

    public TradeTapeItem(long tradeTimeTicks, long price, long quantity,
                         long quantityInUsd, OrderSide side, bool aggregated = false)
    {
        TradeTimeTicks = tradeTimeTicks;
        Price = price;
        Quantity = quantity;
        QuantityInUsd = quantityInUsd;
        Side = side;
        Aggregated = aggregated;
    }

    #endregion

    #region Properties

    public bool Aggregated { get; }
    public long TradeTimeTicks { get; }
    public long Price { get; }
    public long Quantity { get; }
    public long QuantityInUsd { get; }
    public OrderSide Side { get; }

    #endregion

    #region Public methods

    /// <summary>
    /// Produces a new tape item that represents this one with an incoming trade folded in.
    /// Quantity accumulates; price takes the highest value for a sell side and the lowest
    /// value otherwise.
    /// </summary>
    public TradeTapeItem WithAggregated(long addQuantity, long addQuantityInUsd, long incomingPrice)
    {
        // A merged sell keeps the highest price and a merged buy the lowest. Example: sell at 100
        // merged with 102 shows 102; a buy shows 100.
        var price = Side == OrderSide.Sell
            ? Math.Max(Price, incomingPrice)
            : Math.Min(Price, incomingPrice);

        // Time and side stay the same so later trades with equal time and side keep merging into
        // this row.
        return new TradeTapeItem(TradeTimeTicks, price,
                                 Quantity + addQuantity, QuantityInUsd + addQuantityInUsd,
                                 Side, aggregated: true);
    }

    #endregion
}
