/*
 * Defines outcome codes for decoding ticks, market depth and security updates; all three share the
 * same values: applied, waiting for a snapshot, or a sequence gap.
 */
using System.Runtime.CompilerServices;
using TradeApp.Models.TradingSystem;
using TradeApp.TradingSystem.Prop.Infrastructure.Protocol;
using TradeApp.TradingSystem.Prop.Instruments;
using Braroro.Enums;

namespace TradeApp.TradingSystem.Prop.MarketData;

internal enum PropTickDecodeStatus
{
    Applied = 0,
    WaitingForSnapshot = 1,
    SequenceGap = 2,
}

internal enum PropMarketDepthDecodeStatus
{
    Applied = 0,
    WaitingForSnapshot = 1,
    SequenceGap = 2,
}

internal enum PropSecurityDecodeStatus
{
    Applied = 0,
    WaitingForSnapshot = 1,
    SequenceGap = 2,
}
