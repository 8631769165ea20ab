using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

/// <summary>
/// One enum covers the event codes of every stream: 1 to 10 are futures user data, 11 to 13 spot
/// user data, 14 to 18 market data and 19 to 20 futures extras. TickerUpdate reads 24hrTicker
/// through EnumMember because C# names cannot start with a digit.
/// </summary>
enum BinanceSocketEventType
{
    /// <summary>
    /// Unknown is 0, so an unset or default event type matches none of the events below.
    /// </summary>
    Unknown = 0,
    /*Futures User Data*/
    LISTENKEYEXPIRED = 1,
    /// <summary>
    /// Both spellings of the listen key expiry event are kept as separate members, 1 and 2, because
    /// the names differ only by case.
    /// </summary>
    listenKeyExpired = 2,
    /// <summary>
    /// This is pushed when an order is created, its status changes or a trade occurs.
    /// </summary>
    ORDER_TRADE_UPDATE = 3,
    TRADE_LITE = 4,
    /// <summary>
    /// This is pushed when balance or position changes.
    /// </summary>
    ACCOUNT_UPDATE = 5,
    /// <summary>
    /// The table below lists this as the leverage change event.
    /// </summary>
    ACCOUNT_CONFIG_UPDATE = 6,
    /// <summary>
    /// This is pushed when the position risk ratio is too high.
    /// </summary>
    MARGIN_CALL = 7,
    STRATEGY_UPDATE = 8,
    GRID_UPDATE = 9,
    /// <summary>
    /// This is pushed when a triggered conditional order fails to be placed.
    /// </summary>
    CONDITIONAL_ORDER_TRIGGER_REJECT = 10,

    /*Spot User Data*/
    executionReport = 11,
    /// <summary>
    /// This is pushed whenever account balance or position changes; balanceUpdate covers balance
    /// changes alone.
    /// </summary>
    outboundAccountPosition = 12,
    balanceUpdate = 13,

    /*Market Data . websocket may return different event types*/
    [EnumMember(Value = "24hrTicker")] TickerUpdate = 14,
    /// <summary>
    /// Kline payloads nest the bar fields under k, and the x flag tells whether the bar is closed.
    /// </summary>
    kline = 15,
    /// <summary>
    /// It aggregates the trades of a single taker order and is pushed every 100 ms on futures.
    /// </summary>
    aggTrade = 16,
    /// <summary>
    /// Unlike the ticker and kline samples below, the bookTicker sample has no e field.
    /// </summary>
    bookTicker = 17,
    depthUpdate = 18,

    /*Futures websocket event types*/
    ALGO_UPDATE = 19,
    markPriceUpdate = 20,
}
/*
The event's types of futures user data stream are:

Event Name	Description	Update Speed
<symbol>@aggTrade	The Aggregate Trade Streams push market trade information that is aggregated for a single taker order. by default	100ms
<symbol>@markPrice or <symbol>@markPrice@1s	Mark Price and Funding Rate for a single symbol pushed every 3 seconds or every second	3000ms or 1000ms
<symbol>@kline_<interval>	The Kline/Candlestick Stream push updates to the current klines/candlestick every 250 milliseconds (if existing)	250ms
<symbol>@depth<levels> OR <symbol>@depth<levels>@500ms OR <symbol>@depth<levels>@100ms	Top 5, 10 or 20 levels of bids and asks, pushed every 250 milliseconds, 500 milliseconds, 100 milliseconds	
<symbol>@bookTicker	Pushes any update to the best bid or ask's price or quantity in real-time for a specified symbol	Real-time
<symbol>@forceOrder	The Liquidation Order Snapshot Streams push force liquidation order information for specific symbol.
For each symbol，only the latest one liquidation order within 1000ms will be pushed as the snapshot. If no liquidation happens in the interval of 1000ms, no stream will be pushed.	
ARR@arr	All Market Tickers Streams. 24hr rolling window ticker statistics for all symbols. These are not the statistics of the UTC day, but a 24hr rolling window for the previous 24hrs	1000ms
<pair>@ticker	24hr rolling window ticker statistics for a single symbol. These are NOT the statistics of the UTC day, but a 24hr rolling window for the previous 24hrs	2000ms
<pair>@miniTicker	24hr rolling window mini-ticker statistics. These are NOT the statistics of the UTC day, but a 24hr rolling window for the previous 24hrs	2000ms
$<symbol>@compositeIndex	Provides composite index information for synthetic derivative indexes, indicating individual components, their quantities, prices, and exclusions. Updates every second	1000ms
*/

/*


The event's types of user data stream are:

Event Name	Description	Note
executionReport	Order Update	Whenever a new order is added, an order status changes and a new trade occurs
balanceUpdate	Balance Update	Whenever the account balance changes
outboundAccountPosition	Account Update	Whenever the account balance or position changes
eventStreamTerminated	Event Stream Terminated	Abnormally terminated; should re-subscribe user data stream
externalLockUpdate	Lock/Unlock isolated spot asset	Whenever user isolated spot asset get locked/unlocked
CopyElements	More details	Content
executionReport	balanceUpdate	outboundAccountPosition	externalLockUpdate
listStatus	List Status Update	ListStatus occurred in an Margin Account
bondPrepare	[Staking data push] subscription prepare process	
bondRefund	Staking subscription refund	
generalWalletPrepare	Flexible fund redeem operation notice	
epoch	Upcoming promotion data push	
arenaExtraRewardDistribute	Stock Trading Marathon additional prize distribution	
costBasisUpdate	Cost basis updates for Simple Earn products	
*/

/*

Event Name	Description
<symbol>@trade	The Trade Streams push raw trade information; each trade has a unique buyer and seller.
<symbol>@aggTrade	The Aggregate Trade Streams push market trade information that is aggregated for a single taker order.
<symbol>@kline_<interval>	The Kline/Candlestick Stream push updates to the current klines/candlestick every 1000 milliseconds (if existing).
<symbol>@bookTicker	Pushes any update to the best bid or ask's price or quantity in real-time for a specified symbol.
<symbol>@depth<levels>	Top <levels> bids and asks, Valid are 5, 10, or 20.
<symbol>@depth	Order book price and quantity depth updates used to locally manage an order book.
<symbol>@ticker	24hr rolling window ticker statistics for a single symbol.
<symbol>@miniTicker	24hr rolling window mini-ticker statistics for a single symbol. These are NOT the statistics of the UTC day, but a 24hr rolling window for the previous 24hrs
!ticker@arr	24hr rolling window ticker statistics for all symbols.
!miniTicker@arr	24hr rolling window mini-ticker statistics for all symbols. These are NOT the statistics of the UTC day, but a 24hr rolling window for the previous 24hrs.



symbol@ticker Response
{
  "e": "24hrTicker",  // Event type
  "E": 1671536104529, // Event time
  "s": "BTCUSDT"  ,   // Symbol
  "p": "0.4000",  // Price change
  "P": "0.000",   // Price change percent
  "w": "14.4555",  // Weighted average price
  "x": "14.0555",  // First trade(F)-1 price (first trade before the 24hr rolling window)
  "c": "14.4555",  // Last price
  "Q": "100",  // Last quantity
  "b": "14.4545",  // Best bid price
  "B": "300",  // Best bid quantity
  "a": "14.4565",  // Best ask price
  "A": "100",  // Best ask quantity
  "o": "14.0155",  // Open price
  "h": "15.0043",  // High price
  "l": "14.0155",  // Low price
  "v": "150",  // Total traded base asset volume
  "q": "2177.00000",  // Total traded quote asset volume
  "O": 1669967504504,  // Statistics open time
  "C": 1671536104504,  // Statistics close time
  "F": 0, // First trade ID
  "L": 18150, // Last trade Id
  "n": 18151 // Total number of trades
}

symbol@bookTicker Response
{
  "u":400900217,     // order book updateId
  "E": 1568014460893,  // event time
  "T": 1568014460891,  // transaction time
  "s":"BNBUSDT",     // symbol
  "b":"25.35190000", // best bid price
  "B":"31.21000000", // best bid qty
  "a":"25.36520000", // best ask price
  "A":"40.66000000"  // best ask qty
}

symbol@kline_<interval> Response

{
	"e": "kline",     // Event type
	"E": 1672515782136,   // Event time
	"s": "BNBBTC",    // Symbol
    "k": {
	  "t": 1672515780000, // Kline start time
	  "T": 1672515839999, // Kline close time
	  "s": "BNBBTC",  // Symbol
	  "i": "1m",      // Interval
	  "f": 100,       // First trade ID
	  "L": 200,       // Last trade ID
	  "o": "0.0010",  // Open price
	  "c": "0.0020",  // Close price
	  "h": "0.0025",  // High price
	  "l": "0.0015",  // Low price
	  "v": "1000",    // Base asset volume
	  "n": 100,       // Number of trades
	  "x": false,     // Is this kline closed?
	  "q": "1.0000",  // Quote asset volume
	  "V": "500",     // Taker buy base asset volume
	  "Q": "0.500",   // Taker buy quote asset volume
	  "B": "123456"   // Ignore
  }
}
*/





/*

Event Name
ACCOUNT_UPDATE
Event Name
ALGO_UPDATE
Event Name
CONDITIONAL_ORDER_TRIGGER_REJECT
Event Name
<symbol>@aggTrade
Event Name
ACCOUNT_CONFIG_UPDATE (CHANGE LEVERAGE)
Event Name
STRATEGY_UPDATE
Event Name
MARGIN_CALL
Event Name
LISTENKEYEXPIRED
Event Name
TRADE_LITE
Event Name
<symbol>@bookTicker
Event Name
<symbol>@depth@500ms
Event Name
<symbol>@depth20@500ms
Event Name
<symbol>@depth5@500ms
Event Name
ORDER_TRADE_UPDATE
Event Name
<symbol>@aggTrade
Event Name
<symbol>@bookTicker
Event Name
<symbol>@depth@100ms
Event Name
<symbol>@kline_<interval>
Event Name
24hrTicker
Event Name
<symbol>@depth20@100ms
Event Name
<symbol>@depth5@100ms
Event Name
<symbol>@markPrice or <symbol>@markPrice@1s
Event Name
GRID_UPdATE

 */
