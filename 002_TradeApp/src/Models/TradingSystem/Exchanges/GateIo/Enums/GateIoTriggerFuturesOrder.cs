/*
 * Enums for Gate.io trigger futures orders covering the event reason, the account type and the
 * finish outcome, where none carries an EnumMember override.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.GateIo.Enums;

public enum GateIoTriggerOrderReason
{
    open,
    canceled,
    finish,
    failed
}

public enum GateIoTriggerAccountType
{
    normal,
    margin,
    cross_margin
}

public enum GateIoTriggerOrderFinishType
{
    [EnumMember(Value = "")]
    none,
    cancelled,
    succeeded,
    failed,
    expired
}
