namespace TradeApp.Models.TradingSystem;

/// <summary>
/// Represents a pair of Exchange and Client (Braroro) order IDs for keeping their consistency
/// </summary>
internal readonly struct OrderIdInfo(string? exchangeId, string? clientOrderId)
{
    /// <summary>
    /// Both ids may be null, so either side can be unknown while the pair is tracked.
    /// </summary>
    public string? ExchangeId
    {
        get; 
        init => field = value;
    } = exchangeId;

    public string? ClientId
    {
        get; 
        init => field = value;
    } = clientOrderId;
}
