/*
 * Holds a keyed string value whose Data packs a list as entries separated by ';', with helpers to
 * write and read such lists. The static ToString builds that text, and the instance methods split
 * Data, parse each entry and drop those that fail. FromStringToHashEnum and FromStringToValues
 * return the given defaults when nothing parses, while FromStringToHashGuid returns an empty set.
 * FromStringToValues relies on the private TryParse for its element type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using TradeApp.Core.Utils;

namespace TradeApp.Models.Configuration;

internal abstract class DBSettingItemBase
{
    protected DBSettingItemBase()
    {
        ID = string.Empty;
        Data = string.Empty;
    }

    /// <summary>
    /// A null list gives an empty string. Formattable items use invariant culture, and null items
    /// become empty entries, so a list of 1 and null gives "1;".
    /// </summary>
    public static string ToString<T>(IEnumerable<T>? enumsList)
    {
        if (enumsList != null)
            return string.Join(';', enumsList.Select(x =>
                x is IFormattable f
                    ? f.ToString(null, CultureInfo.InvariantCulture)
                    : x?.ToString() ?? string.Empty));

        return string.Empty;
    }

    public HashSet<T> FromStringToHashEnum<T>(params T[] enumsInString) where T : Enum
    {
        var subStrings = Data.Split(';', StringSplitOptions.RemoveEmptyEntries);

        // Empty Data, or Data with only separators such as ";;", yields a new set of the defaults.
        if (subStrings.Length == 0)
            return [..enumsInString];

        var result = new HashSet<T>(20);

        foreach (var str in subStrings)
        {
            if (Enum.TryParse(typeof(T), str, true, out var outValue))
                if (outValue != null)
                    result.Add((T)outValue);
        }

        // Also falls back to the defaults when every entry fails, for example names the enum
        // lacks.
        return result.Count == 0 ? [..enumsInString] : result;
    }

    public T[] FromStringToValues<T>(params T[] defaultValues)
    {
        // Entries are trimmed here, so for int the text "1; x ;3" yields 1 and 3.
        var subStrings = Data?.Split(';', StringSplitOptions.RemoveEmptyEntries
                                          | StringSplitOptions.TrimEntries) ?? [];

        if (subStrings.Length == 0)
            return [.. defaultValues];

        var list = new List<T>(subStrings.Length);

        foreach (var str in subStrings)
        {
            if (TryParse<T>(str, out var outValue))
                list.Add(outValue);
        }

        return list.Count > 0 ? [.. list] : [.. defaultValues];
    }

    public HashSet<Guid> FromStringToHashGuid()
    {
        // Blank Data gives an empty set, and unparsable entries are skipped rather than replaced
        // by defaults.
        if (string.IsNullOrWhiteSpace(Data))
            return new HashSet<Guid>();

        var subStrings = Data.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var result = new HashSet<Guid>();

        foreach (var substr in subStrings)
        {
            if (Guid.TryParse(substr.Trim(), out var guid))
                result.Add(guid);
        }

        return result.Count == 0 ? new HashSet<Guid>() : result;
    }

    /// <summary>
    /// Handles enums (ignoring case), int, double, decimal and string. Any other type fails every
    /// entry, so the caller returns its defaults.
    /// </summary>
    private static bool TryParse<T>(string input, out T value)
    {
        value = default!;

        var type = typeof(T);

        if (type.IsEnum == true)
        {
            if (Enum.TryParse(typeof(T), input, true, out var result))
            {
                value = (T)result!;
                return true;
            }

            return false;
        }

        if (type == typeof(int))
        {
            if (int.TryParse(input, CultureInfo.InvariantCulture, out var result))
            {
                value = (T)(object)result;
                return true;
            }

            return false;
        }

        if (type == typeof(double))
        {
            if (double.TryParse(CultureInfoUtility.ToCulteredNumberStr(input), CultureInfo.InvariantCulture, out var result))
            {
                value = (T)(object)result;
                return true;
            }

            return false;
        }

        if (type == typeof(decimal))
        {
            if (decimal.TryParse(CultureInfoUtility.ToCulteredNumberStr(input), CultureInfo.InvariantCulture, out var result))
            {
                value = (T)(object)result;
                return true;
            }

            return false;
        }

        if (type == typeof(string))
        {
            value = (T)(object)input;
            return true;
        }

        return false;
    }


    #region Ключевое поле

    [Key]
    public string ID { get; set; }

    public string Data { get; set; }

    #endregion
}
