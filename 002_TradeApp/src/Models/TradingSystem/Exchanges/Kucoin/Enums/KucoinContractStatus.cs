namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// Unknown is the zero value.
/// </summary>
internal enum KucoinContractStatus
{
    Unknown,

    /// <summary>
    /// Upcoming(`data.expireAt` is the expected listing time, after which the contract will become open). Query contract details through this API.
    /// </summary>
    Init,

    /// <summary>
    /// Open for trading. KuCoin API(REST & WebSocket) can be used.
    /// </summary>
    Open,

    /// <summary>
    /// Being settled. Trades may have been stopped.
    /// </summary>
    BeingSettled,

    /// <summary>
    /// Settled. Trades have been stopped.
    /// </summary>
    Settled,

    /// <summary>
    /// Temporarily Paused. Trades may have been stopped.
    /// </summary>
    Paused,

    /// <summary>
    /// Permanently Expired(Removed from official website after one week)
    /// </summary>
    Closed,

    /// <summary>
    /// Cancel-only, query contract details through this API
    /// </summary>
    CancelOnly
}
