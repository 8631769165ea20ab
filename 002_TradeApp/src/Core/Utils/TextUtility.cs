/*
 * Turns numbers into short display text. Decimal values are matched against ordered threshold
 * tables of TextSettings: the first row whose Condition the absolute value reaches supplies a
 * divisor and a .NET custom format string. Fixed-point long and Int128 values are written digit by
 * digit, right to left, into a stack buffer, with an optional K/M/B suffix, thousands grouped by
 * spaces, and a compact "(n)digits" form for fractions with many leading zeros. MoneyUnitCaption
 * is chosen once, when the type is initialized, from the current product context.
 */
using System;
using System.Collections.Generic;
using Braroro.Utils;

namespace TradeApp.Core.Utils;

internal static class TextUtility
{
    /// <summary>
    /// Set to the ruble sign when ProductContext.Current.IsProp is true and to the dollar sign
    /// otherwise, and it does not change afterwards.
    /// </summary>
    public static readonly string MoneyUnitCaption;

    private static readonly string DollarSymbol = "$";
    private static readonly string RubleSymbol = "₽";

    /// <summary>
    /// Static field initializers run before this body, so both symbol fields are already set here.
    /// </summary>
    static TextUtility()
    {
        MoneyUnitCaption = Product.ProductContext.Current.IsProp ? RubleSymbol : DollarSymbol;
    }

    /// <summary>
    /// Rows are checked from the top, so larger thresholds must come first. The rows at ten times a
    /// unit use a format without a fraction digit, and the rows at one unit show one fraction digit
    /// only when it is non-zero, so 1,520 gives "1.5K" and 1,000 gives "1K". Formatting rounds, so
    /// 9,999,999 shows as "10M".
    /// </summary>
    private static readonly List<TextSettings> LargeSettings = new()
        {
            new TextSettings
            {
                Condition = 10000000000,
                Div = 1000000000,
                Format = "0.B"
            },
            new TextSettings
            {
                Condition = 1000000000,
                Div = 1000000000,
                Format = "0.#B"
            },
            new TextSettings
            {
                Condition = 10000000,
                Div = 1000000,
                Format = "0.M"
            },
            new TextSettings
            {
                Condition = 1000000,
                Div = 1000000,
                Format = "0.#M"
            },
            new TextSettings
            {
                Condition = 10000,
                Div = 1000,
                Format = "0.K"
            },
            new TextSettings
            {
                Condition = 1000,
                Div = 1000,
                Format = "0.#K"
            }
        };

    public static string ValueToText(decimal value, string defaultFormat = "0", bool floorSmallValues = false)
    {
        return ValueToText(value, LargeSettings, defaultFormat, floorSmallValues);
    }

    /// <summary>
    /// Thresholds are compared with the absolute value, so a negative value picks the same row and
    /// keeps its sign. A value below the last Condition uses defaultFormat.
    /// </summary>
    public static string ValueToText(decimal value, List<TextSettings> settings, string defaultFormat = "0", bool floorSmallValues = false)
    {
        value = NumericUtility.Normalize(value);
        var absValue = Math.Abs(value);

        // The settings list must be ordered by descending Condition, because the first row reached
        // wins.
        foreach (var setting in settings)
        {
            if (absValue >= setting.Condition)
            {
                // Flooring happens before the division, so 1,580 becomes 1,500 and shows "1.5K"
                // instead of the rounded "1.6K".
                if (floorSmallValues)
                    value = FloorValue(value);

                var resultValue = value / setting.Div;
                return resultValue.ToString(setting.Format, NumericUtility.InvariantCultureInfo);
            }
        }

        if (floorSmallValues)
            value = FloorValue(value);

        return value.ToString(defaultFormat, NumericUtility.InvariantCultureInfo);
    }

    /// <summary>
    /// These are the same thresholds, but every row allows one optional fraction digit and there is
    /// no 1,000 row. Values below 10,000 therefore fall to the default "0" format: 5,000 gives
    /// "5000" and 15,000 gives "15K".
    /// </summary>
    private static readonly List<TextSettings> ScaleSettings = new()
        {
            new TextSettings
            {
                Condition = 10000000000,
                Div = 1000000000,
                Format = "0.#B"
            },
            new TextSettings
            {
                Condition = 1000000000,
                Div = 1000000000,
                Format = "0.#B"
            },
            new TextSettings
            {
                Condition = 10000000,
                Div = 1000000,
                Format = "0.#M"
            },
            new TextSettings
            {
                Condition = 1000000,
                Div = 1000000,
                Format = "0.#M"
            },
            new TextSettings
            {
                Condition = 10000,
                Div = 1000,
                Format = "0.#K"
            }
        };

    public static string ScaleToText(decimal value)
    {
        return ValueToText(value, ScaleSettings);
    }

    /// <summary>
    /// The value is fixed-point with valueScale decimal digits and is rescaled to resultScale
    /// through LongUtility.ScaleValue. The text is built from the end of a 64-char stack buffer:
    /// the suffix, then the fraction digits, the separator, the integer digits and the sign. Zero
    /// returns "0" unless exactResultScale asks for explicit fraction digits.
    /// </summary>
    public static string ValueToText(long value, byte valueScale, bool resultIsShort, byte resultScale, bool exactResultScale = false, byte minSymbolsCount = 0)
    {
        if (value == 0 && !exactResultScale)
            return "0";

        // This is true only for negative values, so zero never gets a minus sign.
        var isNonPositive = value < 0;
        var abs = isNonPositive ? -value : value;

        // The signed value is rescaled and its magnitude kept; ScaleValue's division truncates
        // toward zero, so the digits are those of the absolute value.
        abs = Math.Abs(LongUtility.ScaleValue(isNonPositive ? -abs : abs, valueScale, resultScale));

        // maximum digits in ulong is 20 + minus sign and zero end symbol is 22
        // 1 symbol (k, m, b) + digits + decimal symbol = 3 symbols
        // max used 25 of 64
        Span<char> result = stackalloc char[64];
        var offset = result.Length;

        var appendix = '\0';
        // When the integer part reaches 1,000, it is re-expressed with K, M or B. Below ten units
        // of a suffix one fraction digit is kept at scale 1: 2,345 gives 23 at scale 1, printed
        // "2.3K", and 345,678 gives "345K". Clearing exactResultScale drops a zero fraction digit,
        // so 2,000 gives "2K".
        if (resultIsShort)
        {
            var pow = NumericUtility.Pow10(resultScale);
            if (abs >= pow * 1000)
            {
                var value2 = abs / pow;
                if (value2 < 10000)
                {
                    appendix = 'K';
                    abs = value2 / 100;
                    resultScale = 1;
                }
                else if (value2 < 1000000)
                {
                    appendix = 'K';
                    abs = value2 / 1000;
                    resultScale = 0;
                }
                else if (value2 < 10000000)
                {
                    appendix = 'M';
                    abs = value2 / 100000;
                    resultScale = 1;
                }
                else if (value2 < 1000000000)
                {
                    appendix = 'M';
                    abs = value2 / 1000000;
                    resultScale = 0;
                }
                else if (value2 < 10000000000)
                {
                    appendix = 'B';
                    abs = value2 / 100000000;
                    resultScale = 1;
                }
                else
                {
                    appendix = 'B';
                    abs = value2 / 1000000000;
                    resultScale = 0;
                }
                exactResultScale = false;
            }
            else
            {
                resultScale = 0;
                isNonPositive = value < 0;
                abs = isNonPositive ? -value : value;
                abs = Math.Abs(LongUtility.ScaleValue(isNonPositive ? -abs : abs, valueScale, resultScale));
            }
        }

        if (appendix != '\0') result[--offset] = appendix;

        // The scale splits abs into the integer part (valueDigit) and exactly resultScale fraction
        // digits (restValue).
        var scale = NumericUtility.Pow10(resultScale);
        var valueDigit = abs / scale;
        var restValue = abs % scale; // decimally shifted
        var emptyScale = false;
        var endSkip = 0;

        // restLength counts the significant digits of the fraction, and endSkip counts the zeros
        // between the decimal point and them. With resultScale 8 and restValue 123 (0.00000123),
        // restLength is 3 and endSkip is 5.
        if (resultScale > 0)
        {
            long testRest = restValue;
            var restLength = 0;
            while (testRest != 0)
            {
                testRest /= 10;
                restLength++;
            }

            if (restValue == 0)
                restLength = 0;

            endSkip = resultScale - restLength;

            // The compact form is used when the integer part is zero and there are at least
            // minSymbolsCount leading zeros. It writes the zero count in parentheses before the
            // significant digits, with no "0." prefix: 0.00000123 with minSymbolsCount 4 becomes
            // "(5)123".
            if (valueDigit == 0 && minSymbolsCount > 0 && endSkip >= minSymbolsCount)
            {
                var ignoredRest = restValue;
                for (var i = 0; i < resultScale - endSkip; i++)
                {
                    var restDivValue = ignoredRest % 10;
                    result[--offset] = (char)(restDivValue + '0');
                    ignoredRest /= 10;
                }

                result[--offset] = ')';

                for (var endSkipValue = endSkip; endSkipValue > 0; endSkipValue /= 10)
                {
                    result[--offset] = (char)(endSkipValue % 10 + '0');
                }

                result[--offset] = '(';
                emptyScale = true;
            }
            else
            {
                // Fraction digits are written from the right. Trailing zeros are skipped until the
                // first non-zero digit unless exactResultScale is set: with resultScale 4,
                // restValue 1200 prints "12", or "1200" when exact.
                var scaleShifted = exactResultScale;
                for (var i = 0; i < resultScale; i++)
                {
                    var restDivValue = restValue % 10;
                    restValue /= 10;

                    if (scaleShifted || restDivValue > 0)
                    {
                        result[--offset] = (char)(restDivValue + '0');
                        scaleShifted = true;
                        emptyScale = true;
                    }
                }
            }

            // The | binds tighter than &&, so the separator is written when any fraction digit was
            // written or an exact scale was asked for, except in front of the "(n)" form.
            if (emptyScale | exactResultScale && result[offset] != '(')
                result[--offset] = NumericUtility.DecimalSeparator;
        }

        // Integer digits get a space every three digits, so 1234567 gives "1 234 567". A zero
        // integer part writes "0". The offset check avoids reading past the end while nothing has
        // been written yet, and the "(n)" form gets no leading zero.
        if (valueDigit > 0)
        {
            var splitter = 0;
            while (valueDigit > 0)
            {
                if (splitter == 3)
                {
                    result[--offset] = ' ';
                    splitter = 0;
                }

                result[--offset] = (char)(valueDigit % 10 + '0');
                valueDigit /= 10;
                splitter++;
            }
        }
        else if (offset == result.Length || result[offset] != '(')
            result[--offset] = '0';

        if (isNonPositive)
            result[--offset] = '-';

        return new string(result[offset..]);
    }

    /// <summary>
    /// This follows the same layout as the long overload, with a 384-char buffer. resultScale is
    /// capped at valueScale, and the missing digits are kept in expectedResultScale and written as
    /// literal zeros. For example, value 5 at valueScale 0 asked for resultScale 2 with
    /// exactResultScale gives "5.00".
    /// </summary>
    public static string ValueToText(Int128 value, byte valueScale, bool resultIsShort, byte resultScale, bool exactResultScale = false, byte minSymbolsCount = 0)
    {
        if (value == 0 && !exactResultScale)
            return "0";

        var isNonPositive = value < 0;
        var abs = isNonPositive ? Int128ToUInt128(-value) : Int128ToUInt128(value);

        var expectedResultScale = Math.Max(0, resultScale - valueScale);
        resultScale = Math.Min(resultScale, valueScale);

        // ScaleValue receives the signed value, and Int128ToUInt128 takes the magnitude of its
        // result.
        abs = Int128ToUInt128(LongUtility.ScaleValue(value, valueScale, resultScale));

        Span<char> result = stackalloc char[384];
        var offset = result.Length;

        var appendix = '\0';

        if (resultIsShort)
        {
            // The short form never pads with zeros.
            expectedResultScale = 0;
            var pow = UInt128Pow10(resultScale);
            if (abs / pow >= 1000)
            {
                var value2 = abs / pow;
                if (value2 < 10000)
                {
                    appendix = 'K';
                    abs = value2 / 100;
                    resultScale = 1;
                }
                else if (value2 < 1000000)
                {
                    appendix = 'K';
                    abs = value2 / 1000;
                    resultScale = 0;
                }
                else if (value2 < 10000000)
                {
                    appendix = 'M';
                    abs = value2 / 100000;
                    resultScale = 1;
                }
                else if (value2 < 1000000000)
                {
                    appendix = 'M';
                    abs = value2 / 1000000;
                    resultScale = 0;
                }
                else if (value2 < 10000000000)
                {
                    appendix = 'B';
                    abs = value2 / 100000000;
                    resultScale = 1;
                }
                else
                {
                    appendix = 'B';
                    abs = value2 / 1000000000;
                    resultScale = 0;
                }
                exactResultScale = false;
            }
            else
            {
                resultScale = 0;
                isNonPositive = value < 0;
                abs = isNonPositive ? Int128ToUInt128(-value) : Int128ToUInt128(value);
                abs = Int128ToUInt128(LongUtility.ScaleValue(value, valueScale, resultScale));
            }
        }

        if (appendix != '\0') result[--offset] = appendix;

        var scale = UInt128Pow10(resultScale);
        var valueDigit = abs / scale;
        var restValue = abs % scale; // decimally shifted
        var emptyScale = false;
        var endSkip = 0;

        // The padding zeros belong at the far right, so they are written first. If no real
        // fraction digits follow, the separator is written immediately.
        if (exactResultScale && expectedResultScale > 0)
        {
            for (var i = 0; i < expectedResultScale; i++)
                result[--offset] = '0';

            emptyScale = true;

            if (resultScale == 0)
                result[--offset] = NumericUtility.DecimalSeparator;
        }

        if (resultScale > 0)
        {
            var testRest = restValue;
            var restLength = 0;
            while (testRest != 0)
            {
                testRest /= 10;
                restLength++;
            }

            if (restValue == 0)
                restLength = 0;

            endSkip = resultScale - restLength;

            if (valueDigit == 0 && minSymbolsCount > 0 && endSkip >= minSymbolsCount)
            {
                // Without exactResultScale the padding has not been written yet, so it is added
                // here to the right of the significant digits of the compact form.
                if (!exactResultScale)
                {
                    for (var i = 0; i < expectedResultScale; i++)
                        result[--offset] = '0';
                }

                var ignoredRest = restValue;
                for (var i = 0; i < resultScale - endSkip; i++)
                {
                    var restDivValue = ignoredRest % 10;
                    result[--offset] = (char)(restDivValue + '0');
                    ignoredRest /= 10;
                }

                result[--offset] = ')';

                for (var endSkipValue = endSkip; endSkipValue > 0; endSkipValue /= 10)
                {
                    result[--offset] = (char)(endSkipValue % 10 + '0');
                }

                result[--offset] = '(';
                emptyScale = true;
            }
            else
            {
                var scaleShifted = exactResultScale;
                for (var i = 0; i < resultScale; i++)
                {
                    var restDivValue = restValue % 10;
                    restValue /= 10;

                    if (scaleShifted || restDivValue > 0)
                    {
                        result[--offset] = (char)(restDivValue + '0');
                        scaleShifted = true;
                        emptyScale = true;
                    }
                }
            }

            if (emptyScale | exactResultScale && result[offset] != '(')
                result[--offset] = NumericUtility.DecimalSeparator;
        }

        if (valueDigit > 0)
        {
            var splitter = 0;
            while (valueDigit > 0)
            {
                if (splitter == 3)
                {
                    result[--offset] = ' ';
                    splitter = 0;
                }

                result[--offset] = (char)(valueDigit % 10 + '0');
                valueDigit /= 10;
                splitter++;
            }
        }
        else if (offset == result.Length || result[offset] != '(')
            result[--offset] = '0';

        if (isNonPositive)
            result[--offset] = '-';

        return new string(result[offset..]);
    }

    /// <summary>
    /// Negating Int128.MinValue would overflow, so the value is negated after adding 1 and the 1 is
    /// added back once widened. For MinValue that gives 2^127.
    /// </summary>
    private static UInt128 Int128ToUInt128(Int128 a)
    {
        return a < 0 ? (UInt128)(-(a + 1)) + 1 : (UInt128)a;
    }

    /// <summary>
    /// The checked multiply throws OverflowException from 10^39 on, because UInt128 holds up to
    /// 10^38.
    /// </summary>
    private static UInt128 UInt128Pow10(byte a)
    {
        var result = (UInt128)1;
        for (var i = 0; i < a; i++)
        {
            result = (UInt128)checked(result * 10);
        }

        return result;
    }

    /// <summary>
    /// Rounds down to a step that depends on magnitude: whole units below 1,000, hundreds below
    /// 10,000, thousands below 1,000,000, hundred-thousands below 10M, millions below 1B,
    /// hundred-millions below 10B, and billions above. Math.Floor goes toward negative infinity, so
    /// -1,580 becomes -1,600.
    /// </summary>
    private static decimal FloorValue(decimal value)
    {
        var absValue = Math.Abs(value);

        if (absValue < 1000)
            return Math.Floor(value);
        if (absValue < 10000)
            return Math.Floor(value / 100) * 100;
        if (absValue < 100000)
            return Math.Floor(value / 1000) * 1000;
        if (absValue < 1000000)
            return Math.Floor(value / 1000) * 1000;
        if (absValue < 10000000)
            return Math.Floor(value / 100000) * 100000;
        if (absValue < 1000000000)
            return Math.Floor(value / 1000000) * 1000000;
        if (absValue < 10000000000)
            return Math.Floor(value / 100000000) * 100000000;
        return Math.Floor(value / 1000000000) * 1000000000;
    }

    /// <summary>
    /// One threshold row: Condition is compared with the absolute value, Div divides the value, and
    /// Format is a .NET custom numeric format that starts empty.
    /// </summary>
    internal sealed class TextSettings
    {
        public TextSettings()
        {
            Format = string.Empty;
        }

        public string Format { get; set; }
        public decimal Condition { get; set; }
        public decimal Div { get; set; }
    }
}
