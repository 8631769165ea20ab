using System.Globalization;
using System.Text;
using SpanJson;

namespace Braroro.Utils;

/// <summary>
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
    }
}
