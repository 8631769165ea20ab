/*
 * Computes the standard reflected CRC-32 checksum of byte data using a 256-entry lookup table that
 * the static constructor builds once and both compute methods share. Compute pins a span and walks
 * it by pointer, eight bytes per loop pass and then the leftover bytes, and returns the result
 * reinterpreted as int. ComputeUnsigned runs the same table step over an array and returns uint.
 * Both start from all ones and invert at the end, so for the same bytes they give the same bit
 * pattern, and empty input yields 0 from each.
 */
using System;

namespace TradeApp.Core.Utils.Checksum
{
  internal static class Crc32
  {
    // Precomputed CRC32 table
    private static readonly uint[] Crc32Table;

    static Crc32()
    {
      Crc32Table = new uint[256];
      for (uint i = 0; i < 256; i++)
      {
        // Entry i is what eight shift-and-xor steps make of byte i alone, so that later each input
        // byte costs one table lookup instead of eight bit steps.
        uint crc = i;
        for (int j = 0; j < 8; j++)
        {
          if ((crc & 1) != 0)
            crc = (crc >> 1) ^ 0xEDB88320;
          else
            crc >>= 1;
        }
        Crc32Table[i] = crc;
      }
    }

    // Fast CRC32 computation using precomputed table (returns signed int)
    public static unsafe int Compute(ReadOnlySpan<byte> data)
    {
      if (data.IsEmpty)
        return 0;

      uint crc = 0xFFFFFFFF;
      int length = data.Length;

      fixed (byte* p = &data.GetPinnableReference())
      fixed (uint* t = Crc32Table)
      {
        byte* ptr = p;

        // Unroll loop for better performance (process 8 bytes at a time)
        while (length >= 8)
        {
          // Each step folds one byte into the low eight bits of the running value, looks that up,
          // and xors it with the value shifted right by a byte.
          crc = (crc >> 8) ^ t[(crc ^ ptr[0]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[1]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[2]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[3]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[4]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[5]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[6]) & 0xFF];
          crc = (crc >> 8) ^ t[(crc ^ ptr[7]) & 0xFF];
          ptr += 8;
          length -= 8;
        }

        // Process remaining bytes
        while (length > 0)
        {
          crc = (crc >> 8) ^ t[(crc ^ *ptr++) & 0xFF];
          length--;
        }
      }

      // The cast keeps all 32 bits, so any checksum above int.MaxValue comes out negative.
      return (int)(crc ^ 0xFFFFFFFF);
    }

    // CRC32 computation that returns an unsigned value
    public static uint ComputeUnsigned(byte[] data)
    {
      uint crc = 0xFFFFFFFF;

      foreach (byte b in data)
      {
        crc = (crc >> 8) ^ Crc32Table[(crc ^ b) & 0xFF];
      }

      return crc ^ 0xFFFFFFFF;
    }
  }
}
