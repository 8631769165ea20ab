/*
 * Defines the byte codes of the market-data protocol, writes subscribe requests and reads the
 * common header of incoming messages. A subscribe request is the type byte, the symbol id in
 * signed LEB128 and a flag byte such as SubscriptionState.ToFlags builds. An incoming message
 * starts with the type byte and a data-type byte, followed by the symbol id and sequence in signed
 * LEB128.
 */
using System;
using System.IO;
using System.Text;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

internal static class PropMarketDataProtocol
{
    internal const byte SubscribeMessageType = 101;
    internal const byte MarketDataMessageType = 101;
    internal const byte SecurityDataType = 1;
    internal const byte MarketDepthDataType = 2;
    internal const byte MarketDepthSnapshotDataType = 5;
    internal const byte TickDataType = 3;
    internal const byte TickSnapshotDataType = 6;
    internal const byte SecuritySnapshotDataType = 4;
    /// <summary>
    /// The flags are single bits, so they combine with OR: tickers, depth and trades together give
    /// 2 | 4 | 8 = 14.
    /// </summary>
    internal const byte SecuritySubscriptionFlag = 2;
    internal const byte MarketDepthSubscriptionFlag = 4;
    internal const byte TickSubscriptionFlag = 8;

    internal static byte[] WriteSubscription(int symbolId, byte flags)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(SubscribeMessageType);
            PropSignedLeb128.Write(writer, symbolId);
            writer.Write(flags);
            writer.Flush();
            return stream.ToArray();
        }
    }

    internal static PropMarketDataMessageHeader ReadHeader(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var messageType = reader.ReadByte();
        if (messageType != MarketDataMessageType)
        {
            throw new InvalidDataException(
                $"Unexpected Prop market-data message type '{messageType}'.");
        }

        var dataType = reader.ReadByte();
        // checked makes an id outside the int range throw OverflowException instead of wrapping.
        // With a one-byte id and a one-byte sequence, the body starts at offset 4.
        var symbolId = checked((int)PropSignedLeb128.Read(reader));
        var sequence = PropSignedLeb128.Read(reader);
        return new PropMarketDataMessageHeader(
            messageType,
            dataType,
            symbolId,
            sequence,
            checked((int)stream.Position));
    }
}
