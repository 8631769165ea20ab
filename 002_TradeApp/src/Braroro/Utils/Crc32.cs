/*
 * Computes the standard reflected CRC-32 of a byte sequence (polynomial 0xEDB88320, with an
 * all-ones start value and final XOR) from a 256-entry table that the static constructor builds
 * once. Compute walks a span through pinned pointers, eight bytes per pass and then the remainder,
 * and returns the result as a signed int. ComputeUnsigned applies the same table step to an array
 * and returns a uint, so both give the same bits for the same input.
 */
using System;

namespace Braroro.Utils;

internal static class Crc32
{
    private static readonly uint[] Table;

    /// <summary>
    /// Entry i is byte i put through eight shift-and-XOR rounds, so one lookup later replaces eight
    /// per-bit steps.
    /// </summary>
    static Crc32()
    {
        Table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var h = i;
            for (var j = 0; j < 8; j++)
            {
                if ((h & 1u) != 0)
                    h = (h >> 1) ^ 0xedb88320u;
                else
                    h >>= 1;
            }
            Table[i] = h;
        }
    }

    public static unsafe int Compute(ReadOnlySpan<byte> data)
    {
        // Returning 0 matches the full computation, because the all-ones start and the final XOR
        // cancel when no byte is fed.
        if (data.IsEmpty) return 0;

        uint hash = 0xffffffffu;
        var length = data.Length;

        fixed (byte* pByte = &data.GetPinnableReference())
        fixed (uint* pTable = Table)
        {
            var ptr = pByte;

            while (length >= 8)
            {
                hash = (hash >> 8) ^ *(pTable + ((hash ^ *ptr) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[1]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[2]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[3]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[4]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[5]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[6]) & 0xff));
                hash = (hash >> 8) ^ *(pTable + ((hash ^ ptr[7]) & 0xff));
                ptr += 8;
                length -= 8;
            }

            while (length > 0)
            {
                hash = (hash >> 8) ^ *(pTable + ((hash ^ *ptr) & 0xff));
                ptr++;
                length--;
            }
        }

        // XOR with -1 flips all 32 bits, which is the same final XOR as in ComputeUnsigned, and
        // the bits are then read as signed.
        return unchecked((int)hash ^ -1);
    }

    public static uint ComputeUnsigned(byte[] data)
    {
        var hash = 0xffffffffu;

        for (var i = 0; i < data.Length; i++)
            hash = (hash >> 8) ^ Table[(hash ^ data[i]) & 0xff];

        return hash ^ 0xffffffffu;
    }
}
