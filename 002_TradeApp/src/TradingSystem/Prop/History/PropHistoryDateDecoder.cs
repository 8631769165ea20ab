/*
 * Turns a date-list payload, gzip-compressed or raw, into PropHistoryDate entries by reading pairs
 * of length-prefixed UTF-8 strings until the stream ends.
 */
using System.Text;

namespace TradeApp.TradingSystem.Prop.History;

internal static class PropHistoryDateDecoder
{
    internal static IReadOnlyList<PropHistoryDate> Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        List<PropHistoryDate> result = [];
        using MemoryStream stream = new(PropHistoryPayloadCompression.Decompress(data), writable: false);
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: false);
        // A payload cut off in the middle of a pair makes ReadString throw EndOfStreamException,
        // and an empty payload yields an empty list.
        while (stream.Position < stream.Length)
        {
            result.Add(new PropHistoryDate(reader.ReadString(), reader.ReadString()));
        }

        return result;
    }
}
