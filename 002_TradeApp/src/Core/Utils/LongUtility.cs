/*
 * Rescales fixed-point integers from one count of decimal places to another by multiplying or
 * dividing by a power of ten.
 */
using System;
using Braroro.Utils;

namespace TradeApp.Core.Utils;

internal static class LongUtility
{
    internal static Int128 ScaleValue(Int128 value, byte valueScale, byte resultScale)
    {
        var deltaScale = resultScale - valueScale;

        if (value == 0 || deltaScale == 0) return value;
        // 10^39 exceeds Int128, and any value divided by it is 0. A positive delta of 39 or more
        // instead overflows the checked multiply and throws OverflowException.
        if (deltaScale <= -39) return 0;

        Int128 ten = 1;
        for (var i = 0; i < Math.Abs(deltaScale); i++)
            ten = checked(ten * 10);

        // Division truncates toward zero, so 1999 at scale 3 becomes 1 at scale 0.
        return deltaScale <= 0 
            ? value / ten 
            : checked(value * ten);
    }

    internal static long ScaleValue(long value, byte valueScale, byte resultScale)
    {
        var deltaScale = resultScale - valueScale;
        var ten = NumericUtility.Pow10(Math.Abs(deltaScale));

        if (deltaScale > 0) value *= ten;
        else if (deltaScale < 0) value /= ten;
            
        return value;
    }
}
