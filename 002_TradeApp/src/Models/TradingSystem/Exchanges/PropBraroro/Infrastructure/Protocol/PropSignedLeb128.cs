/*
 * Reads and writes 64-bit integers in signed LEB128, from a BinaryReader or from a span at a
 * moving offset. Each byte carries seven value bits, lowest first, and its high bit marks that
 * more bytes follow. Bit 0x40 of the last byte gives the sign, which is extended over the unused
 * high bits.
 */
using System;
using System.IO;

namespace TradeApp.Models.TradingSystem.Exchanges.PropBraroro.Infrastructure.Protocol;

internal static class PropSignedLeb128
{
    internal static long Read(BinaryReader reader)
    {
        long result = 0;
        var shift = 0;
        byte value;
        do
        {
            // Shifts 0 through 63 allow at most ten bytes; an eleventh byte is refused.
            if (shift >= 64)
            {
                throw new InvalidDataException("Signed LEB128 value exceeds the supported 64-bit range.");
            }

            value = reader.ReadByte();
            result |= (long)(value & 0x7f) << shift;
            shift += 7;
        }
        while ((value & 0x80) != 0);

        ExtendSign(ref result, shift, value);
        return result;
    }

    internal static long Read(ReadOnlySpan<byte> buffer, ref int offset)
    {
        long result = 0;
        var shift = 0;
        byte value;
        do
        {
            if (shift >= 64)
            {
                throw new InvalidDataException("Signed LEB128 value exceeds the supported 64-bit range.");
            }

            value = buffer[offset++];
            result |= (long)(value & 0x7f) << shift;
            shift += 7;
        }
        while ((value & 0x80) != 0);

        ExtendSign(ref result, shift, value);
        return result;
    }

    internal static void Write(BinaryWriter writer, long value)
    {
        byte current;
        var done = false;
        do
        {
            current = (byte)(value & 0x7f);
            value >>= 7;
            // Stops once the remaining bits are all copies of bit 6 of this byte. For example, -1
            // is the single byte 0x7F, while 64 needs 0xC0 0x00, because 0x40 alone would read
            // back as negative.
            done = value == 0 && (current & 0x40) == 0 || value == -1 && (current & 0x40) != 0;
            writer.Write(done ? current : (byte)(current | 0x80));
        }
        while (!done);
    }

    private static void ExtendSign(ref long result, int shift, byte finalValue)
    {
        if (shift < 64 && (finalValue & 0x40) != 0)
        {
            result |= -1L << shift;
        }
    }
}
