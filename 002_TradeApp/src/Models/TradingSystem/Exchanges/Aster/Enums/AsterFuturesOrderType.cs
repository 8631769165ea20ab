namespace TradeApp.Models.TradingSystem.Exchanges.Aster.Enums;

/// <summary>
/// This has the same names and numbers as BinanceFuturesOrderType; UNKNOWN is the default 0.
/// </summary>
public enum AsterFuturesOrderType
{
    UNKNOWN = 0,
    LIMIT = 1,
    MARKET = 2,
    STOP = 3,
    STOP_MARKET = 4,
    TAKE_PROFIT = 5,
    TAKE_PROFIT_MARKET = 6,
    TRAILING_STOP_MARKET = 7,
    LIQUIDATION = 8
}

/*
Name	Type
symbol	STRING
type	ENUM
quantity	DECIMAL
timeInForce	ENUM
price	DECIMAL
stopPrice	DECIMAL
positionSide	ENUM
*/
