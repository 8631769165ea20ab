namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// Unknown is the zero value, so an unset value is none of the listed rules.
/// </summary>
internal enum KucoinTimeInForce
{
    Unknown,
    // IOC (Immediately Or Cancel): This type requires immediate order placement. 
    // If the order cannot be fully filled immediately, the unfilled portion will be canceled
    IOC,

    // GTC (Good till canceled): This type indicates that the order will be effective until it is canceled. 
    // This time in force is the default value
    GTC,

    /// <summary>
    /// FOK (Fill or kill): This type requires the order to be either entirely filled immediately or entirely canceled. 
    /// In other words, if the order cannot be filled in full right away, it will be completely canceled, 
    /// and no partial fills are allowed
    /// </summary>
    FOK,

    /// <summary>
    /// GTT (Good Till Time): This type of order remains active until it is either filled or canceled by the user before the specified time.
    /// Currently supported only for BTC-USDT and ETH-USDT trading pairs. The expiry time cannot be longer than 24 hours
    /// </summary>
    GTT
}
