namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

/// <summary>
/// It is separate from BinanceSpotOrderType; only UNKNOWN, LIMIT, MARKET and TAKE_PROFIT share both
/// name and number.
/// </summary>
public enum BinanceFuturesOrderType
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
