namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

/// <summary>
/// IOC is 1 here but 3 in the app-level TimeInForce.
/// </summary>
public enum BinanceTimeInForce
{
    Unknown = 0,
    IOC = 1, //Immediate or Cancel
    GTC = 2, //Good Till Cancel
    FOK = 3, //Fill or Kill
    GTX = 4, // Good Till Crossing
    GTE_GTC = 5,
    GTD = 6,
}
