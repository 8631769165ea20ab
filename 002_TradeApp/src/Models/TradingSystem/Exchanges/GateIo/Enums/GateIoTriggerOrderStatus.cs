/*
 * Trigger order statuses, including both cancelled and canceled spellings and both finish and
 * finished.
 */
namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

enum GateIoTriggerOrderStatus
{
    open,
    cancelled,
    @canceled,
    finish,
    finished,
    failed,
    expired,
    inactive,
    invalid
}
