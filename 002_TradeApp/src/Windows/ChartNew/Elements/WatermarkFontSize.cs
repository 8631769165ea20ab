using System;
namespace TradeApp.Windows.ChartNew.Elements;

internal static class WatermarkFontSize
{
    internal const Int32 Max = 100;
    internal const Int32 Min = 6;

    /// <param name="maxWidth">Максимальная допустимая ширина в пикселях</param>
    /// <param name="measure">Функция измерения ширины для заданного размера шрифта</param>
    /// <param name="width">Итоговая измеренная ширина для возвращённого размера шрифта</param>
    /// <returns>Максимально возможный размер шрифта в диапазоне [Min; Max], не превышающий maxWidth</returns>
    internal static Int32 Find(Double maxWidth, Func<Int32, Single> measure, out Single width)
    {
        // Try the largest size first, because a short text at full size needs only one
        // measurement.
        Int32 value = Max;

        width = measure(value);

        if (width <= maxWidth)
            return value;

        // Estimate from the width scaling with size: a limit of 300 and width 600 at size 100
        // gives 50. Max is excluded because it is already known to be too wide.
        value = (Int32)Math.Clamp(Max * maxWidth / width, Min, Max - 1);

        width = measure(value);

        if (width > maxWidth)
        {
            // Step down until the text fits. The loop stops at Min, so Min can come back even when
            // it is still too wide.
            while (value > Min)
            {
                width = measure(--value);
                if (width <= maxWidth)
                    break;
            }

            return value;
        }

        // Step up while the next size still fits. It stops at Max - 1 because Max has already
        // failed.
        while (value < Max - 1)
        {
            Single nextWidth = measure(value + 1);

            if (nextWidth > maxWidth)
                break;

            width = nextWidth;
            value++;
        }

        return value;
    }
}
