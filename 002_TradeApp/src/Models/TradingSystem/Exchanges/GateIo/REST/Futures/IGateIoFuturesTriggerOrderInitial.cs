using TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.REST.Futures;

/// <summary>
/// You can create two kinds of conditional orders:
/// 
/// - Price Triggered Orders(`initial` & `trigger` combo)
/// - Order Series(`initial` & `order list` combo)
/// 
/// For Price Triggered Order, when creating, you have to specify `initial` order and `trigger`. 
/// Only one nested trigger of type `close-position` can be specified when `put_type` is of type `close-long-order` or `close-short-order`
/// 
/// For Order Series, when creating, you have to specify `initial` order and `order_list`
/// </summary>
internal interface IGateIoFuturesTriggerOrderInitial 
{
    /// <summary>
    /// Futures contract
    /// </summary>
    string Contract { get; set; }

    /// <summary>
    /// Order size, decimal.
    /// </summary>
    decimal QuantityDecimal { get; set; }

    /// <summary>
    /// Order size. Specify positive number to make a bid, and negative number to ask
    /// </summary>
    int Quantity { get; set; }
    
    /// <summary>
    /// Order price.
    /// Set to 0 to use market price
    /// </summary>
    decimal? Price { get; set; }

    /// <summary>
    /// Custom info. Contains auto_size when size of child order is set to 0 in dual-mode or action set to reduce-only or close-position
    /// </summary>
    string? Text { get; set; }    
}
