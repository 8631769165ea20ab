/*
 * Event arguments carrying a price's old and new values, both settable after construction.
 */
namespace TradeApp.Models.TradingSystem.PriceLevels;

public class PriceChangedEventArgs(long oldPrice, long newPrice) : EventArgs
{
    public long OldPrice { get; set; } = oldPrice;

    public long NewPrice { get; set; } = newPrice;
}
