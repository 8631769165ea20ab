/*
 * Kucoin stop-order event types, where triggered and TRIGGERED are distinct members because C#
 * names are case-sensitive.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.Kucoin.Enums;

/// <summary>
/// https://www.kucoin.com/docs/websocket/spot-trading/private-channels/stop-order-lifecycle-events
/// </summary>
internal enum KucoinStopExecutionType
{
    Unknown,
    open,
    triggered,
    TRIGGERED,
    cancel
}
