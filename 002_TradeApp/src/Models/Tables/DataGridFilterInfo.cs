/*
 * Holds one data-grid column filter as a text value paired with a numeric comparison type, and
 * converts between that pair and a "text:description" string. FromListString splits a
 * semicolon-separated list and passes each piece to FromString. FromString drops any piece that
 * does not have exactly one colon or whose suffix matches no enum description. ToString writes the
 * same format back using the enum description, and equality and hashing compare the ordinal text
 * and the type, so filters can be compared by value.
 */
using System;
using System.Collections.Generic;
using TradeApp.Core.Enums;
using Braroro.Utils;

namespace TradeApp.Models.Tables;

/// <summary>
///  Класс информации о фильтре отображения позиций
/// </summary>
internal sealed class DataGridFilterInfo
{
    public DataGridFilterInfo(string filterText, DataGridColumnNumericFilterType numericFilterType = DataGridColumnNumericFilterType.Equal)
    {
        // Null text is stored as an empty string, so a filter built here has a non-null FilterText
        // for Equals, GetHashCode and ToString.
        FilterText = filterText ?? string.Empty;
        NumericFilterType = numericFilterType;
    }

    /// <summary>
    /// Сформировать информацию из строки
    /// </summary>
    public static List<DataGridFilterInfo> FromListString(string filtersStr)
    {
        // Empty pieces are dropped, so "a;;b" yields only "a" and "b"; a null argument throws
        // here.
        var filters = filtersStr.Split(';', StringSplitOptions.RemoveEmptyEntries);

        if (filters.Length == 0)
        {
            // Each empty result is a new list with capacity 20, never a shared instance, so
            // callers may add to it.
            return new List<DataGridFilterInfo>(20);
        }

        List<DataGridFilterInfo> result = new(20);

        foreach (var filterStr in filters)
        {
            DataGridFilterInfo? info = FromString(filterStr);

            if (info is not null)
            {
                result.Add(info);
            }
        }

        return result.Count == 0 ? new List<DataGridFilterInfo>(20) : result;
    }

    /// <summary>
    /// Сформировать информацию из строки
    /// </summary>
    public static DataGridFilterInfo? FromString(string? filterStr)
    {
        if (filterStr is null)
        {
            return null;
        }

        // The piece must split into exactly two parts, text and type description: "10:x" passes,
        // while "10" or "a:b:c" give null, so filter text that itself contains a colon is not read
        // back.
        var coords = filterStr.Split(':');

        if (coords.Length != 2)
        {
            return null;
        }

        // The suffix is matched against the descriptions of the enum values, not their names; no
        // match ends with null.
        var numericType = EnumExtension.FromDescription<DataGridColumnNumericFilterType>(coords[1]);

        if (!numericType.HasValue)
        {
            return null;
        }

        return new DataGridFilterInfo(coords[0], numericType.Value);
    }


    private string _filterText;

    /// <summary>
    /// Текст фильтра
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set => _filterText = value;
    }


    private DataGridColumnNumericFilterType _numericFilterType;

    /// <summary>
    /// Тип численного фильтра
    /// </summary>
    public DataGridColumnNumericFilterType NumericFilterType
    {
        get => _numericFilterType;
        set => _numericFilterType = value;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // Case-sensitive ordinal text plus the type, the same two values GetHashCode combines.
        return obj is DataGridFilterInfo other
               && FilterText.Equals(other.FilterText, StringComparison.Ordinal)
               && NumericFilterType == other.NumericFilterType;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return HashCode.Combine(FilterText, NumericFilterType);
    }

    /// <inheritdoc />
    public sealed override string ToString()
    {
        // Produces the format FromString parses, with the description rather than the enum name
        // after the colon.
        return FilterText + ":" + NumericFilterType.GetDescription();
    }
}
