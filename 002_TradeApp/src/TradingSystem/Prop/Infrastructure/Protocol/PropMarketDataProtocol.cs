/*
 * Builds subscription requests and parses the header shared by incoming market-data messages;
 * requests and replies both use type byte 101. Data types 1 to 3 are updates and 4 to 6 are the
 * matching snapshots. The subscription flags are bits that can be combined, such as 0x0E for all
 * three.
 */
using System;
using System.IO;
using System.Text;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

/// <summary>
/// Prop market-data stage messages. Integer values use signed LEB128.
/// </summary>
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
    internal const byte SecuritySubscriptionFlag = 0x02;
    internal const byte MarketDepthSubscriptionFlag = 0x04;
    internal const byte TickSubscriptionFlag = 0x08;

    /// <summary>
    /// Writes byte 101, the symbol id as signed LEB128, then the flag byte. For example, symbol 5
    /// with the security and depth flags (0x06) becomes 0x65 0x05 0x06.
    /// </summary>
    internal static byte[] WriteSubscription(int symbolId, byte flags)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(SubscribeMessageType);
        PropSignedLeb128.Write(writer, symbolId);
        writer.Write(flags);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Throws InvalidDataException for another type byte and EndOfStreamException when the payload
    /// is truncated. For bytes 101, 1, 5, 10 the payload offset is 4.
    /// </summary>
    internal static PropMarketDataMessageHeader ReadHeader(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        using var stream = new MemoryStream(payload, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        var messageType = reader.ReadByte();
        if (messageType != MarketDataMessageType)
            throw new InvalidDataException($"Unexpected Prop market-data message type '{messageType}'.");

        var dataType = reader.ReadByte();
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
