/*
 * Wraps the EnumsNET library to turn enum values into their names, Description text or EnumMember
 * values, and to parse such strings back into enums. Description and EnumMember parsing both go
 * through ParseDescription, which returns a default when nothing matches. Further helpers step to
 * the neighbouring value in the list EnumsNET returns, with optional wrap-around, and split a
 * flags value into its single-bit members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnumsNET;

namespace Braroro.Utils;

using Enums = EnumsNET.Enums;

internal static class EnumExtension
{
    public static string AsString(this Enum value)
    {
        return Enums.AsString(value.GetType(), value);
    }

    public static string AsString(this Enum value, Enum defaultValue)
    {
        // The value arrives as a boxed reference, so null falls back to the name of defaultValue.
        return value != null ? value.AsString() : defaultValue.AsString();
    }

    public static string GetDescription(this Enum value)
    {
        return Enums.AsString(value.GetType(), value, EnumFormat.Description) ?? string.Empty;
    }

    /// <summary>
    /// Matching is case-sensitive. Null or empty text gives null without parsing, and unmatched
    /// text gets null from ParseDescription.
    /// </summary>
    public static T? FromDescription<T>(this string? description) where T : struct, IConvertible
    {
        return string.IsNullOrEmpty(description)
            ? null
            : (T?)ParseDescription(typeof(T), description, EnumFormat.Description);
    }

    public static T FromEnumMember<T>(this string? enumMemberValue)
    {
        return (T)ParseDescription(typeof(T), enumMemberValue, EnumFormat.EnumMemberValue);
    }

    public static List<string> GetAllDescriptions<T>() where T : struct, IConvertible
    {
        return Enums.GetMembers(typeof(T))
            .Cast<EnumMember>().Select(value => GetDescription(value.Value as Enum)).ToList();
    }

    public static T FromString<T>(this string value, T defaultValue)
    {
        // Text is matched ignoring case, and any failure yields defaultValue.
        return Enums.TryParse(typeof(T), value, true, out var result) && result != null ? (T)result : defaultValue;
    }

    public static bool CheckMultipleFlagsSet<T>(int flags) where T : struct, Enum
    {
        // x & (x - 1) clears the lowest set bit, so the result is nonzero only when two or more
        // bits are set: 6 & 5 = 4 gives true, and 4 & 3 = 0 gives false.
        return typeof(T).IsEnum && (flags & (flags - 1)) != 0;
    }

    public static T GetPrevious<T>(this T currentValue, bool isCycle = true) where T : struct, Enum
    {
        var values = Enums.GetValues<T>().ToArray();
        // At the first value the index becomes -1, so the result wraps to the last value, or stays
        // put when isCycle is false.
        var index = Array.IndexOf(values, currentValue) - 1;
        if (index != -1)
        {
            return values[index];
        }
        return isCycle ? values[^1] : currentValue;

    }

    public static T GetNext<T>(this T currentValue, bool isCycle = true) where T : struct, Enum
    {
        var values = Enums.GetValues<T>().ToArray();
        // Past the last value the index equals Length, so the result wraps to the first value or
        // keeps the current one.
        var index = Array.IndexOf(values, currentValue) + 1;
        if (values.Length != index)
        {
            return values[index];
        }
        return isCycle ? values[0] : currentValue;
    }

    public static IEnumerable<T> GetUniqueFlags<T>(this T flags) where T : Enum
    {
        ulong flag = 1;
        foreach (var value in Enums.GetMembers(flags.GetType()))
        {
            var enumValue = (T)value.Value;
            var bits = Convert.ToUInt64(value, System.Globalization.CultureInfo.InvariantCulture);
            // flag only climbs through powers of two and never resets, so this relies on members
            // coming in ascending order. A member is yielded only if its value is exactly that
            // power of two and is set in flags: with members 1, 2, 3, 4 and flags 5, it yields 1
            // and 4.
            while (flag < bits)
            {
                flag <<= 1;
            }

            if (flag == bits && flags.HasFlag(enumValue))
            {
                yield return enumValue;
            }
        }
    }

    public static string GetEnumMemberValue<T>(this T value) where T : struct, IConvertible
    {
        return Enums.AsString(typeof(T), value, EnumFormat.EnumMemberValue);
    }

    private static object? ParseDescription(Type type, string? value, EnumFormat format, object? defaultValue = null)
    {
        var res = Enums.TryParse(type, value, false, out var result, format);
        // A successful parse with a null result becomes an empty string, and a failed parse
        // returns defaultValue, which is null unless given.
        return res ? result ?? string.Empty : defaultValue;
    }
}
