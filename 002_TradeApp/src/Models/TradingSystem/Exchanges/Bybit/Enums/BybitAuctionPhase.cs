namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;
/// <summary>
/// Auction phase of the contract (perpetual futures)
/// </summary>
public enum BybitAuctionPhase
{
    /// <summary>
    /// Unknown is 0, and ContinuousTrading is 6, the last phase listed.
    /// </summary>
    Unknown = 0,
    NotStarted = 1,
    Finished = 2,
    CallAuction = 3,
    CallAuctionNoCancel = 4,
    CrossMatching = 5,
    ContinuousTrading = 6,
}
