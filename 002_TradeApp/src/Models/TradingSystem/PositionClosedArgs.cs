/*
 * Event data for a closed position: the Deal and a reversal flag, both fixed at construction, with
 * the flag false unless passed.
 */
namespace TradeApp.Models.TradingSystem;

internal sealed class PositionClosedArgs : EventArgs
{
    private readonly Deal deal;
    private readonly bool isRevers;
    
    public PositionClosedArgs(Deal deal, bool isRevers = false)
    {
        this.deal = deal;
        this.isRevers = isRevers;
    }

    public Deal Deal => deal;
    public bool IsRevers => isRevers;
}
