namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

/// <summary>
/// The numbering differs from AsterFuturesOrderType: STOP_MARKET is 5 here and 4 there.
/// </summary>
public enum AsterSpotOrderType
{
    UNKNOWN = 0,
    LIMIT = 1,
    MARKET = 2,
    STOP = 3,
    TAKE_PROFIT = 4,
    STOP_MARKET = 5,
    TAKE_PROFIT_MARKET = 6
}

/*
Name	Type
timeInForce	ENUM
quantity	DECIMAL
price	DECIMAL
*/
