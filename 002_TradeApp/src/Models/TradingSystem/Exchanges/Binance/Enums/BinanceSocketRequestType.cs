namespace TradeApp.Models.TradingSystem.Exchanges.Binance.Enums;

/// <summary>
/// Ping is 2 and Subscribe is 4. The values are explicit, not positional, so adding members does
/// not shift them.
/// </summary>
enum BinanceSocketRequestType
{
    Ping = 2,
    /// <summary>
    /// Errors arrive as an error object holding code and msg, and a payload that is not JSON also
    /// closes the connection, per the notes below.
    /// </summary>
    Subscribe = 4,
}
/*
example response from /ws

If the payload is not a JSON structure a JSON error will be returned and the connection will be closed.

{
    "error": {
        "code": 0,
        "msg": "<error description>"
    }
}

INVALID_JSON	Invalid JSON was returned by the service.
Websocket error codes
Code	Description
1001	Internal error; unable to process your request. Please try again.
2001	Instrument is offline
2002	Instrument not found
2004	Session is offline; Trading is unavailable
2007	Throttle limit exceeded
2008	Invalid Request
2009	Cancel On Disconnect is already enabled on this connection
2010	Stop price wouldn't trigger immediately
2012	Duplicate order
2013	Order does not exist
2014	Too many orders
2015	Request was throttled because there are more than 10 open orders already on the same side of the book
2016	Request was throttled because there are more than 10 potential Stop orders triggered on the same side of the book
2019	Not enough balance
2021	MARKET orders may not specify GTC/GTD timeInForce
2022	Order could not be canceled
2027	Insufficient available balance
2028	Order type is not supported on Testnet
2035	Order Canceled due to exceeding notional order value limit
2036	Overflow maximum quantity
2038	No order to cancel (applicable only to CancelReplace request)
2039	New order placement failed (applicable only to CancelReplace request)
2040	Cancellation of old order failed (applicable only to CancelReplace request)
2042	API Key is inactive
2044	API Key has insufficient permissions
2045	Rejected by risk control service
5000	Unknown internal processing error; please try again.
8000	User Data Stream subscription is required to use this request type
10000	Unsupported request
10001	Unknown request id; field id is either missing or invalid
10002	Request type unsupported; field method is either missing or invalid
10003	Invalid api key provided
10004	Request not authorized
*/
