using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bybit.Enums;

/// <summary>
/// There are no explicit values, so each number is one below its EnumMember string: Regular is 0
/// but "1".
/// </summary>
enum BybitUnifiedMarginStatus
{
    /// <summary>
    /// This is no longer supported. If you're already using unified margin, do not attempt to reopen a normal account as it will not work.
    /// </summary>
    [EnumMember(Value = "1")]Regular,

    /// <summary>
    /// Unified Margin Account (UMA) mode
    /// </summary>
    [EnumMember(Value = "2")]UnifiedMarginAccount,

    /// <summary>
    /// Unified Tader Account (UTA) - The full multi-asset collateral mode 
    /// </summary>
    [EnumMember(Value = "3")]UnifiedTradeAccount
}
