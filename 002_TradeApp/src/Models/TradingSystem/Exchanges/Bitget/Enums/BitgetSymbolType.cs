/*
 * Bitget product type. EnumMember holds the hyphenated wire names, because C# identifiers cannot
 * contain hyphens.
 */
using System.Runtime.Serialization;

namespace TradeApp.Models.TradingSystem.Exchanges.Bitget.Enums;

public enum BitgetSymbolType
{
    [EnumMember(Value = "SPOT")] SPOT = 0,
    [EnumMember(Value = "USDT-FUTURES")] USDT_FUTURES = 1,
    [EnumMember(Value = "USDC-FUTURES")] USDC_FUTURES = 2
}
