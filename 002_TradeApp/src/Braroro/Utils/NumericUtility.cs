using System;
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using SpanJson;

namespace Braroro.Utils;

/// <summary>
/// Number parsing and formatting shared by the exchange readers and the views: invariant culture,
/// '.' as the decimal separator, and scaled integers (a value times 10^scale) for prices and
/// quantities.
/// </summary>
public static class NumericUtility
{
    public static readonly CultureInfo InvariantCultureInfo = CultureInfo.InvariantCulture;

    public const char DecimalSeparator = '.';

    /// <summary>Whole part with thousands separators, no decimals.</summary>
    public const string SeparatedThousandsFormat = "#,0";

    private static readonly long[] PowersOf10 = CreatePowersOf10();

    private static long[] CreatePowersOf10()
    {
        var powers = new long[19];
        powers[0] = 1;
        for (var i = 1; i < powers.Length; i++) powers[i] = powers[i - 1] * 10;
        return powers;
    }

    /// <summary>10^power, for 0 to 18.</summary>
    public static long Pow10(int power) => PowersOf10[power];

    /// <summary>10^power; a negative power gives the fraction (-2 gives 0.01).</summary>
    public static decimal Pow10Decimal(this int power)
    {
        var result = 1m;
        for (var i = 0; i < Math.Abs(power); i++) result *= 10m;
        return power < 0 ? 1m / result : result;
    }

    /// <summary>Invariant text, exponent allowed; empty or unparsable text gives 0.</summary>
    public static decimal ParseDecimal(this string? value)
    {
        return decimal.TryParse(value, NumberStyles.Float, InvariantCultureInfo, out var result) ? result : 0m;
    }

    /// <summary>As <see cref="ParseDecimal(string)"/>, for UTF-8 text.</summary>
    public static decimal ParseDecimal(ref ReadOnlySpan<byte> value)
    {
        if (Utf8Parser.TryParse(value, out decimal result, out var consumed) && consumed == value.Length)
        {
            return result;
        }

        Span<char> chars = stackalloc char[value.Length];
        var count = Encoding.UTF8.GetChars(value, chars);
        return decimal.TryParse(chars[..count], NumberStyles.Float, InvariantCultureInfo, out result) ? result : 0m;
    }

    /// <summary>
    /// Reads a decimal sent either as a JSON string ("1.5") or as a number (1.5); null and empty or
    /// unparsable strings give 0.
    /// </summary>
    public static decimal ParseDecimal(ref JsonReader<byte> reader)
    {
        if (reader.ReadNextToken() == JsonToken.Number)
        {
            return reader.ReadDecimal();
        }

        var span = reader.ReadStringSpan();
        return ParseDecimal(ref span);
    }

    /// <summary>The raw value as an integer of <paramref name="scale"/> decimals, rounded half away from zero.</summary>
    public static long ToScaled(this in RawDecimal value, int scale)
    {
        var delta = scale - value.Decimals;
        if (delta >= 0)
        {
            return checked(value.Value * Pow10(delta));
        }

        var divisor = Pow10(-delta);
        var quotient = Math.DivRem(value.Value, divisor, out var remainder);
        if (Math.Abs(remainder) * 2 >= divisor)
        {
            quotient += Math.Sign(value.Value);
        }

        return quotient;
    }

    /// <summary>As <see cref="ParseLongFromDecimal(decimal, int)"/>.</summary>
    public static long ToScaled(decimal value, int scale) => ParseLongFromDecimal(value, scale);

    /// <summary>The value as an integer of <paramref name="scale"/> decimals, rounded half away from zero.</summary>
    public static long ParseLongFromDecimal(decimal value, int scale)
    {
        return decimal.ToInt64(Math.Round(value * Pow10Decimal(scale), MidpointRounding.AwayFromZero));
    }

    /// <summary>As <see cref="ParseLongFromDecimal(decimal, int)"/>, for invariant text.</summary>
    public static long ParseLongFromDecimal(string? value, int scale) => ParseLongFromDecimal(ParseDecimal(value), scale);

    /// <summary>
    /// Null or empty text gives null; otherwise as <see cref="ParseLongFromDecimal(string?, int)"/>.
    /// </summary>
    public static long? ParseNullableLongFromDecimal(this string? value, int scale) =>
        string.IsNullOrEmpty(value) ? null : ParseLongFromDecimal(value, scale);

    /// <summary>The same value without trailing zeros: 1.500 gives 1.5.</summary>
    public static decimal Normalize(this decimal value)
    {
        return value / 1.0000000000000000000000000000m;
    }

    /// <summary>
    /// A format string with as many decimals as the tick size has (0.01 gives "0.00"); separated puts
    /// thousands separators in the whole part; without fixedDecimals the decimals are written only
    /// where they are not zero ("0.##").
    /// </summary>
    public static string GetNumericFormatByTickSize(this decimal tickSize, bool separated = false, bool fixedDecimals = true)
    {
        var decimals = Normalize(tickSize).Scale;
        var format = separated ? SeparatedThousandsFormat : "0";
        return decimals == 0 ? format : format + DecimalSeparator + new string(fixedDecimals ? '0' : '#', decimals);
    }

    /// <summary>A commission in USDT: up to 8 decimals, trailing zeros left out.</summary>
    public static string FormatUSDTCommission(decimal fee)
    {
        return fee.ToString("0.########", InvariantCultureInfo);
    }
}
