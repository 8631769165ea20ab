/*
 * Encodes history data requests and decodes replies in a BinaryWriter/BinaryReader layout: a
 * leading byte of 101, then fields in a fixed order, with strings written as length-prefixed
 * UTF-8. The four constants are the data types carried in both directions, and the collector
 * checks each reply against the type it asked for.
 */
using System.Text;

namespace TradeApp.TradingSystem.Prop.History;

internal static class PropHistoryProtocol
{
    internal const int ClusterDatesDataType = 101;
    internal const int ClusterDataDataType = 102;
    internal const int BarDatesDataType = 201;
    internal const int BarDataDataType = 202;

    internal static byte[] WriteDataRequest(
        int dataType,
        string requestId,
        string symbolId,
        PropHistoryCycle cycle,
        string dates)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        ArgumentException.ThrowIfNullOrWhiteSpace(symbolId);
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        // Requests carry the same leading byte that ReadDataResponse expects on replies, and the
        // fields after it must stay in this order.
        writer.Write((byte)ClusterDatesDataType);
        writer.Write(dataType);
        writer.Write(requestId);
        writer.Write(symbolId);
        writer.Write(cycle.Base);
        writer.Write(cycle.Repeat);
        // A null dates string is written as empty, so the field is always present.
        writer.Write(dates ?? string.Empty);
        // Flushed before ToArray so that every written byte is in the stream; leaveOpen lets the
        // stream outlive the writer's disposal.
        writer.Flush();
        return stream.ToArray();
    }

    internal static PropHistoryDataResponse ReadDataResponse(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        using MemoryStream stream = new(payload, writable: false);
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);
        byte messageType = reader.ReadByte();
        if (messageType != ClusterDatesDataType)
        {
            throw new InvalidDataException(
                $"Unexpected Prop history message type '{messageType}'.");
        }

        // Initializer assignments run in source order, which is the wire order of the reply
        // fields.
        PropHistoryDataResponse response = new()
        {
            DataType = reader.ReadInt32(),
            RequestId = reader.ReadString(),
            IsFailure = reader.ReadBoolean(),
            IsEmpty = reader.ReadBoolean(),
            TotalParts = reader.ReadInt32(),
            PartNumber = reader.ReadInt32(),
            IsCached = reader.ReadBoolean(),
            Date = reader.ReadString(),
            Hash = reader.ReadString(),
            Data = ReadPayload(reader)
        };

        // Bytes left over after the payload mean the layout does not match, so the reply is
        // refused.
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException(
                $"Prop history response contains {stream.Length - stream.Position} unexpected trailing bytes.");
        }

        return response;
    }

    private static byte[] ReadPayload(BinaryReader reader)
    {
        // The payload is an Int32 byte count followed by that many bytes. ReadBytes returns fewer
        // bytes at the end of the stream, so a short result means the data was truncated.
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException(
                $"Prop history response contains a negative data length '{count}'.");
        }

        byte[] payload = reader.ReadBytes(count);
        return payload.Length == count
            ? payload
            : throw new EndOfStreamException("Prop history response data is truncated.");
    }
}
