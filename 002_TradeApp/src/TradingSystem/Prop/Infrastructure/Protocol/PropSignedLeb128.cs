/*
 * Encodes integers seven bits per byte, lowest group first, with 0x80 marking that another byte
 * follows.
 */
using System.IO;

namespace TradeApp.TradingSystem.Prop.Infrastructure.Protocol;

/// <summary>
/// Signed LEB128 reader/writer matching Braroro's market-data integer codec.
/// The final byte's retained 0x40 bit is the sign bit.
/// </summary>
internal static class PropSignedLeb128
{
    internal static long Read(BinaryReader reader)
    {
        long value = 0;
        var shift = 0;
        byte current;
        do
        {
            // At most ten bytes are accepted; an eleventh would start at shift 70, so it throws
            // instead.
            if (shift >= 64)
                throw new InvalidDataException("Signed LEB128 value exceeds the supported 64-bit range.");

            current = reader.ReadByte();
            value |= (long)(current & 0x7f) << shift;
            shift += 7;
        }
        while ((current & 0x80) != 0);

        // This extends the sign from bit 0x40 of the last byte. For example, the single byte 0x7F
        // reads as 127, then the upper bits are filled to give -1.
        if (shift < 64 && (current & 0x40) != 0)
            value |= -1L << shift;

        return value;
    }

    internal static void Write(BinaryWriter writer, long value)
    {
        bool endOfNumber;
        do
        {
            var current = unchecked((byte)(value & 0x7f));
            value >>= 7;
            // The loop stops only when the remaining value is all sign bits matching bit 0x40 of
            // the current byte. So 64 needs 0xC0 0x00, while -1 fits in 0x7F.
            endOfNumber = (value == 0 && (current & 0x40) == 0)
                || (value == -1 && (current & 0x40) != 0);
            writer.Write(endOfNumber ? current : unchecked((byte)(current | 0x80)));
        }
        while (!endOfNumber);
    }
}
