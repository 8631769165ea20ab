namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

/// <summary>
/// The casing mixes PascalCase and camelCase, as in tpslOrder, matching the orderFilter values
/// noted below.
/// </summary>
enum BybitOrderFilter
{
    Order = 0,
    StopOrder = 1,
    tpslOrder = 2,
    OcoOrder = 3,
    BidirectionalTpslOrder = 4
}

/*Note: orderFilter=Order means regular order. orderFilter=StopOrder means stop order, which includes profit and loss orders (conditional orders). orderFilter=tpslOrder means TP/SL order. orderFilter=OcoOrder means OCO order.*/
