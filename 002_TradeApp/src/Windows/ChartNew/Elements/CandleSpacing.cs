/*
 * Maps candle indices to horizontal offsets, and offsets back to indices, for candles laid out in
 * repeating cycles of unevenly sized slots. Each slot is width plus one pattern entry, and every
 * offset is computed from a single table of cumulative slot widths.
 */
using System;

namespace TradeApp.Windows.ChartNew.Elements;

internal sealed class CandleSpacing
{
    private readonly int[] spacing;

    internal CandleSpacing(int width, int[] pattern)
    {
        // spacing[k] is the offset of slot k within a cycle, and spacing[^1] is the width of a
        // whole cycle; width 3 with pattern [1,2] gives [0,4,9].
        spacing = new int[pattern.Length + 1];
        for (var i = 0; i < pattern.Length; i++)
        {
            spacing[i + 1] = spacing[i] + width + pattern[i];
        }
    }

    internal int Length => spacing.Length - 1;

    internal long GetOffset(long index)
    {
        // Uses floor division so that negative indices fall into the previous cycle; with [0,4,9],
        // index -1 gives -9 + 4 = -5.
        var cycle = Math.DivRem(index, Length, out var inner);

        if (inner < 0)
        {
            cycle--;
            inner += Length;
        }

        return cycle * spacing[^1] + spacing[(int)inner];
    }

    internal long GetIndex(long offset)
    {
        var idx = LeftIndexWide(offset);
        return idx - 1;
    }

    internal (long startIdx, long endIdx) GetIndexRange(long offset)
    {
        var start = LeftIndexWide(offset);
        var endOrStart = start - 1;

        if (GetOffset(start) != offset)
        {
            return (endOrStart, endOrStart);
        }

        var end = LeftIndexWide(offset + 1) - 1;
        return (endOrStart, end);
    }

    internal (long wideIdx, int smallIdx) Split(long offset)
    {
        var wide = LeftIndexWide(offset + 1) - 1;
        var small = (int)(offset - GetOffset(wide));

        return (wide, small);
    }

    internal (long wideIdx, int smallIdx) SplitUp(long offset)
    {
        var wide = LeftIndexWide(offset);
        var small = (int)(GetOffset(wide) - offset);

        return (wide, small);
    }

    internal long GetVolumeLeftOffset(long right)
    {
        var leftIdx = LeftIndexWide(right + 1);
        var leftOffset = GetOffset(leftIdx);

        if (leftOffset - right <= 1)
        {
            return leftOffset;
        }

        return leftOffset - 1;
    }

    /// <summary>
    /// Returns the smallest index whose offset is at least a. The remainder is shifted into
    /// 1..cycle width, so a value on an exact cycle boundary lands in the previous cycle's last
    /// slot; with [0,4,9], a = 4 gives 1 and a = 5 gives 2.
    /// </summary>
    private long LeftIndexWide(long a)
    {
        var cycle = Math.DivRem(a, spacing[^1], out var inner);

        if (inner <= 0)
        {
            cycle--;
            inner += spacing[^1];
        }

        var start = 1;
        var end = Length;
        while (start < end)
        {
            var mid = start + (end - start) / 2;

            if (spacing[mid] < inner)
            {
                start = mid + 1;
            }
            else
            {
                end = mid;
            }
        }

        return cycle * Length + start;
    }
}
