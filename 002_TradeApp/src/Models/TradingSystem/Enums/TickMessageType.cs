/*
 * Two tick message kinds, TickData and Metadata, stored as a byte.
 */
namespace TradeApp.Models.TradingSystem.Enums;

enum TickMessageType : byte
{
    TickData,
    Metadata
}
