/*
 * Maps the exchange's own instrument kinds onto the shared SymbolType. Any kind not listed,
 * including values outside the enum, becomes SymbolType.Unknown rather than throwing.
 */
using Braroro.Enums;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Instruments;

internal static class PropBraroroSymbolTypeExtensions
{
    internal static SymbolType ToSymbolType(this PropBraroroSymbolType type)
    {
        return type switch
        {
            PropBraroroSymbolType.Index => SymbolType.Index,
            PropBraroroSymbolType.Future => SymbolType.Future,
            PropBraroroSymbolType.Option => SymbolType.Option,
            PropBraroroSymbolType.Stock => SymbolType.Stock,
            PropBraroroSymbolType.Forex => SymbolType.Forex,
            _ => SymbolType.Unknown
        };
    }
}
