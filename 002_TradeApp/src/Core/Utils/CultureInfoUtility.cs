/*
 * Provides a shared en-US culture and turns every comma in a number string into a dot, passing
 * null through unchanged.
 */
using System.Globalization;

namespace TradeApp.Core.Utils;

internal static class CultureInfoUtility
{
    public static CultureInfo DefaultCultureInfo { get; } = new CultureInfo("en-US");

    internal static string? ToCulteredNumberStr(this string? numberStr)
    {
        return numberStr?.Replace(",", ".", StringComparison.OrdinalIgnoreCase);
    }
}
