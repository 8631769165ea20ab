<<<<<<< HEAD
=======
using System;
using System.Buffers.Text;
>>>>>>> spanjson
using System.Globalization;
using System.Text;
using SpanJson;

namespace Braroro.Utils;

/// <summary>
<<<<<<< HEAD
/// Number reading and formatting shared by the exchanges and the views: invariant-culture decimals
/// read from exchange text (quoted or not, an empty value reads as 0), prices and quantities
/// scaled to whole ticks and steps, and the format strings of tick sizes.
/// </summary>
public static class NumericUtility
{
    public static readonly CultureInfo InvariantCultureInfo = CultureInfo.InvariantCulture;

    /// <summary>
    /// The decimal point of the invariant format strings built from these values.
    /// </summary>
    public static readonly string DecimalSeparator = CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator;

    /// <summary>
    /// Whole numbers with thousands separators; callers append the decimals they need.
    /// </summary>
    public const string SeparatedThousandsFormat = "#,0";

    private const NumberStyles DecimalStyle = NumberStyles.Float;

    public static decimal ParseDecimal(string? value)
        => string.IsNullOrWhiteSpace(value) ? 0m : decimal.Parse(value, DecimalStyle, InvariantCultureInfo);

    public static decimal ParseDecimal(ref ReadOnlySpan<byte> utf8)
        => utf8.IsEmpty ? 0m : decimal.Parse(utf8, DecimalStyle, InvariantCultureInfo);

    /// <summary>
    /// Reads the next value as a decimal, whether the exchange sent it as a number or as text.
    /// </summary>
    public static decimal ParseDecimal(ref JsonReader<byte> reader)
    {
        if (reader.ReadNextToken() != JsonToken.String)
            return reader.ReadDecimal();

        var span = reader.ReadUtf8StringSpan();
        return ParseDecimal(ref span);
    }

    /// <summary>
    /// The value in whole units of 10^-decimals (price in ticks, quantity in steps).
    /// </summary>
    public static long ToScaled(in RawDecimal value, byte decimals)
        => value.Decimals <= decimals
            ? value.Value * Pow10(decimals - value.Decimals)
            : value.Value / Pow10(value.Decimals - decimals);

    public static long ToScaled(decimal value, byte decimals) => ParseLongFromDecimal(value, decimals);

    public static long ParseLongFromDecimal(decimal value, byte decimals)
        => (long)decimal.Round(value * Pow10(decimals));

    public static long ParseLongFromDecimal(string? value, byte decimals)
        => ParseLongFromDecimal(ParseDecimal(value), decimals);

    /// <summary>
    /// The same value without trailing zeros (0.0100 becomes 0.01).
    /// </summary>
    public static decimal Normalize(this decimal value) => value / 1.000000000000000000000000000000000m;

    /// <summary>
    /// The format that shows a value to the decimals of a tick (or step) size: 0.01 gives "0.00",
    /// or "#,0.00" with thousands separators, or "0.##" when the decimals are optional.
    /// </summary>
    public static string GetNumericFormatByTickSize(this decimal tickSize, bool separateThousands = false, bool fixedDecimals = true)
    {
        var format = new StringBuilder(separateThousands ? SeparatedThousandsFormat : "0");
        int decimals = tickSize.Normalize().Scale;
        if (decimals > 0)
            format.Append(DecimalSeparator).Append(fixedDecimals ? '0' : '#', decimals);

        return format.ToString();
    }

    /// <summary>
    /// A commission in USDT: thousands separated, up to eight decimals.
    /// </summary>
    public static string FormatUSDTCommission(decimal fee)
        => fee.ToString(SeparatedThousandsFormat + DecimalSeparator + "########", InvariantCultureInfo);

    private static long Pow10(int power)
    {
        long result = 1;
        for (int i = 0; i < power; i++)
            result *= 10;

        return result;
=======
/// Number parsing and formatting shared by the exchange readers and the views: invariant culture,
/// '.' as the decimal separator, and scaled integers (a value times 10^scale) for prices and
/// quantities.
/// </summary>
internal static class NumericUtility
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
    public static decimal Pow10Decimal(int power)
    {
        var result = 1m;
        for (var i = 0; i < Math.Abs(power); i++) result *= 10m;
        return power < 0 ? 1m / result : result;
    }

    /// <summary>Invariant text, exponent allowed; empty or unparsable text gives 0.</summary>
    public static decimal ParseDecimal(string? value)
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
    public static long ToScaled(in RawDecimal value, int scale)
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

    /// <summary>The value as an integer of <paramref name="scale"/> decimals, rounded half away from zero.</summary>
    public static long ParseLongFromDecimal(decimal value, int scale)
    {
        return decimal.ToInt64(Math.Round(value * Pow10Decimal(scale), MidpointRounding.AwayFromZero));
    }

    /// <summary>The same value without trailing zeros: 1.500 gives 1.5.</summary>
    public static decimal Normalize(decimal value)
    {
        return value / 1.0000000000000000000000000000m;
    }

    /// <summary>
    /// A format string with as many decimals as the tick size has (0.01 gives "0.00"); separated puts
    /// thousands separators in the whole part, optionalDecimals writes the decimals only where they
    /// are not zero ("0.##").
    /// </summary>
    public static string GetNumericFormatByTickSize(this decimal tickSize, bool separated = false, bool optionalDecimals = false)
    {
        var decimals = Normalize(tickSize).Scale;
        var format = separated ? SeparatedThousandsFormat : "0";
        return decimals == 0 ? format : format + DecimalSeparator + new string(optionalDecimals ? '#' : '0', decimals);
    }

    /// <summary>A commission in USDT: up to 8 decimals, trailing zeros left out.</summary>
    public static string FormatUSDTCommission(decimal fee)
    {
        return fee.ToString("0.########", InvariantCultureInfo);
>>>>>>> spanjson
    }
}
