/*
 * Builds the one-byte request-data message and recognizes its reply, which counts as finished when
 * the payload is non-empty and its first byte matches that type.
 */
using System;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

internal static class PropTransactionInitializationProtocol
{
    private const byte RequestDataMessageType = 101;

    internal static byte[] WriteRequestData() => [RequestDataMessageType];

    internal static bool IsRequestDataFinished(ReadOnlySpan<byte> payload) =>
        !payload.IsEmpty && payload[0] == RequestDataMessageType;
}
