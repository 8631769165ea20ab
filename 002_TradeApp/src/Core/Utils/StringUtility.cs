/*
 * Small string helpers: picking a numbered title that does not clash with titles already in use,
 * truncating, stripping digits and whitespace, hex-encoding bytes, trimming whitespace and control
 * characters at both ends, masking a key, choosing a localized plural form and wrapping text at
 * spaces. The methods do not call each other and keep no state of their own. GetPluralForm reads
 * the current language and the strings from ProgramCore.Localizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TradeApp.Core.Utils;

internal static class StringUtility
{
    /// <summary>
    /// Collects the numbers N of used titles shaped like "base&lt;separator&gt;N" and returns the
    /// base with the smallest positive N not yet taken. Example: base "Chart", used {"Chart 1",
    /// "Chart 3"} gives values [1, 3], so nextId goes 1 to 2 and stops at 3, giving "Chart 2". If
    /// no used title carries a number and alwaysAddPostfix is false, the bare base is returned
    /// unless it is itself in use, in which case "base 1", "base 2" and so on are probed.
    /// </summary>
    internal static string GenerateUniqueTitle(
        string defaultTitle,
        bool allowDigitsInDefaultTitle,
        bool alwaysAddPostfix,
        IEnumerable<string> usedTitles,
        char separator = ' ')
    {
        // Group 1 is the text before the separator and group 2 the trailing number, so "Chart 2"
        // yields base "Chart" when digits may not stay in the default title.
        var groupRegexPattern = @$"([\w\s\d]+){separator}(\d+)";
        const string digitsRegexPattern = @"(\d+)";
        if (!allowDigitsInDefaultTitle)
        {
            var match = Regex.Match(defaultTitle, groupRegexPattern);
            if (match.Success)
            {
                defaultTitle = match.Groups[1].Value;
            }
        }

        var values = new List<int>();

        // The base title is inserted into the pattern as it stands, and Match searches anywhere in
        // the used title.
        var regexPattern = $"({defaultTitle}){separator}{digitsRegexPattern}";
        var hasExactDefaultTitle = false;

        foreach (var used in usedTitles)
        {
            var match = Regex.Match(used, regexPattern);

            if (match.Success)
            {
                // A number that does not parse as an int is ignored, as if that title were
                // unnumbered.
                if (int.TryParse(match.Groups[2].Value, NumberStyles.Any, CultureInfoUtility.DefaultCultureInfo, out var val))
                {
                    values.Add(val);
                }
            }
            else if (used.Equals(defaultTitle, StringComparison.Ordinal))
            {
                hasExactDefaultTitle = true;
            }
        }

        // This branch runs only when no used title carries a number and the caller did not ask for
        // a postfix.
        if (values.Count == 0 && !alwaysAddPostfix)
        {
            if (hasExactDefaultTitle)
            {
                var id = 1;
                var newTitle = string.Create(CultureInfo.InvariantCulture, $"{defaultTitle}{separator}{id}");
                while (usedTitles.Contains(newTitle, StringComparer.Ordinal))
                {
                    id++;
                    newTitle = string.Create(CultureInfo.InvariantCulture, $"{defaultTitle}{separator}{id}");
                }

                return newTitle;
            }

            return defaultTitle;
        }

        // Sorting lets one pass find the lowest gap. A duplicate leaves nextId unchanged because
        // neither branch fires once nextId has passed it: [1, 1, 2] gives 2, then 2 again, then 3.
        var ordered = values.ToList();
        ordered.Sort();

        var nextId = 1;
        foreach (var val in ordered)
        {
            if (nextId == val)
            {
                nextId++;
                continue;
            }

            if (nextId < val)
            {
                break;
            }
        }

        return $"{defaultTitle}{separator}{nextId}";
    }

    /// <summary>
    /// The default limit is 20. A longer string keeps its first length characters plus "...", so a
    /// 25-character name becomes 23 characters.
    /// </summary>
    internal static string Shortener(this string name, int? length = default) 
    { 
        length ??= 20; 
        if (name.Length > length) 
        {
            return name.Substring(0, length.Value) + "...";
        }

        return name;
    }

    internal static bool HasDigit(this string text) => text.Any(char.IsAsciiDigit);

    /// <summary>
    /// Drops digits and dashes, so "1000PEPE" becomes "PEPE".
    /// </summary>
    internal static string ClearDigitsAndDash(this string text) =>
        string.Concat(text.Where(static c => !char.IsAsciiDigit(c) && c != '-'));

    /// <summary>
    /// Split with a null separator array splits on every whitespace character, and removing the
    /// empty entries before joining with nothing deletes all of them.
    /// </summary>
    internal static string RemoveWhitespaces(this string text)
    {
        return string.Join(string.Empty, text.Split((string[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Each byte becomes two uppercase hex digits with no separator, so {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    internal static string ToHEXString(this byte[] buff)
    {
        var sb = new System.Text.StringBuilder();
        foreach(var b in buff)
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture)); 
        
        return sb.ToString();
    }

    /// <summary>
    /// Unlike Trim, this also strips control characters, but only at the ends. If every character
    /// is invisible, start passes end and the empty range returns "". Null also gives "".
    /// </summary>
    internal static string TrimInvisible(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var start = 0;
        var end = input.Length - 1;

        while (start <= end && (char.IsWhiteSpace(input[start]) || char.IsControl(input[start])))
            start++;

        while (end >= start && (char.IsWhiteSpace(input[end]) || char.IsControl(input[end])))
            end--;

        return input[start..(end + 1)];
    }

    /// <summary>
    /// Keeps the last five characters and replaces the rest with the same number of stars:
    /// "abcdefgh" becomes "***defgh". Keys of five or fewer characters are fully starred, and null
    /// or empty gives a fixed four stars.
    /// </summary>
    internal static string MaskApiKey(string apiKey)
    {
        if (string.IsNullOrEmpty(apiKey))
            return "****";

        var visibleCount = 5;
        if (apiKey.Length <= visibleCount)
            return new string('*', apiKey.Length);

        var visible = apiKey[^visibleCount..];
        return new string('*', apiKey.Length - visibleCount) + visible;
    }

    /// <summary>
    /// For ru-RU and uk-UA the choice comes from the last two digits: 11 to 19 give many, a last
    /// digit of 1 gives one, 2 to 4 give few, anything else gives many, and zero gives many. So 21
    /// gives one, 12 gives many and 103 gives few. Other languages use oneKey only for exactly 1
    /// and never use fewKey.
    /// </summary>
    internal static string GetPluralForm(int count, string oneKey, string fewKey, string manyKey)
    {
        var language = ProgramCore.Localizer.Language;

        var isSlavic = language is "ru-RU" or "uk-UA";
        if (isSlavic)
        {
            if (count == 0)
                return ProgramCore.Localizer[manyKey];

            count = Math.Abs(count) % 100;
            var lastDigit = count % 10;

            if (count > 10 && count < 20)
                return ProgramCore.Localizer[manyKey];

            if (lastDigit == 1)
                return ProgramCore.Localizer[oneKey];

            if (lastDigit is >= 2 and <= 4)
                return ProgramCore.Localizer[fewKey];

            return ProgramCore.Localizer[manyKey];
        }

        return count == 1 ? ProgramCore.Localizer[oneKey] : ProgramCore.Localizer[manyKey];
    }

    /// <summary>
    /// Splits on single spaces and breaks the line when the next word plus one space would exceed
    /// maxLength. With maxLength 10, "aaaa bbbb cccc" becomes "aaaa bbbb\ncccc". Words are never
    /// split, so a word that alone exceeds the limit sits on its own line, with a leading newline
    /// even when it is the first word.
    /// </summary>
    internal static string WordWrap(this string text, int maxLength = 100)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        var words = text.Split(' ');
        var result = new System.Text.StringBuilder();
        var currentLineLength = 0;

        foreach (var word in words)
        {
            if (currentLineLength + word.Length + 1 > maxLength)
            {
                result.Append('\n');
                currentLineLength = 0;
            }
            if (currentLineLength > 0)
            {
                result.Append(' ');
                currentLineLength++;
            }
            result.Append(word);
            currentLineLength += word.Length;
        }

        return result.ToString();
    }
}
