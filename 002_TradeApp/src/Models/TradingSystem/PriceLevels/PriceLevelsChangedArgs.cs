/*
 * Event data for a changed PriceLevel, built either with a name or with old and new prices;
 * whatever the chosen constructor skips stays null.
 */
namespace TradeApp.Models.TradingSystem.PriceLevels;

internal sealed class PriceLevelsChangedArgs : EventArgs
{
    public PriceLevelsChangedArgs(PriceLevel level, string name)
    {
        ChangedLevel = level;
        Name = name;
    }

    public PriceLevelsChangedArgs(PriceLevel level, long oldPrice, long newPrice)
    {
        ChangedLevel = level;
        OldPrice = oldPrice;
        NewPrice = newPrice;
    }

    public long? NewPrice { get; set; }
    public long? OldPrice { get; set; }
    public string Name { get; set; }
    public PriceLevel ChangedLevel { get; private set; } 
}
