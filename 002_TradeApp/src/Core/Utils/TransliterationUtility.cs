/*
 * Replaces Cyrillic characters with the characters listed for them in a fixed table, and tells
 * whether text contains any character the table covers. The table is built once, at type
 * initialization, into an immutable dictionary. Characters not in the table pass through
 * unchanged, so the output always has the input's length.
 */
using System.Collections.Immutable;
using System.Linq;

// ReSharper disable StringLiteralTypo

namespace TradeApp.Core.Utils;

public static class TransliterationUtility
{
    /// <summary>
    /// Uppercase and lowercase letters are separate keys. Several keys share a target, such as 'Ы'
    /// and 'І' both giving 'S', so the mapping cannot be reversed.
    /// </summary>
    private static readonly ImmutableDictionary<char, char> CyrillicToLatinMap = new System.Collections.Generic.Dictionary<char, char>
    {
        // Uppercase Cyrillic to Latin (as if typing in En layout)
        { 'А', 'F' },
        { 'Б', '<' },
        { 'В', 'D' },
        { 'Г', 'U' },
        { 'Д', 'L' },
        { 'Е', 'T' },
        { 'Ж', ':' },
        { 'З', 'P' },
        { 'И', 'B' },
        { 'Й', 'Q' },
        { 'К', 'R' },
        { 'Л', 'K' },
        { 'М', 'V' },
        { 'Н', 'Y' },
        { 'О', 'J' },
        { 'П', 'G' },
        { 'Р', 'H' },
        { 'С', 'C' },
        { 'Т', 'N' },
        { 'У', 'E' },
        { 'Ф', 'A' },
        { 'Х', '{' },
        { 'Ц', 'W' },
        { 'Ч', 'X' },
        { 'Ш', 'I' },
        { 'Щ', 'O' },
        { 'Ъ', '}' },
        { 'Ы', 'S' },
        { 'Ь', 'M' },
        { 'Ю', '>' },
        { 'Я', 'Z' },
        { 'Э', '"' },
        { 'І', 'S' },
        // Lowercase Cyrillic to Latin (as if typing in En layout)
        { 'а', 'f' },
        { 'б', ',' },
        { 'в', 'd' },
        { 'г', 'u' },
        { 'д', 'l' },
        { 'е', 't' },
        { 'ж', ';' },
        { 'з', 'p' },
        { 'и', 'b' },
        { 'й', 'q' },
        { 'к', 'r' },
        { 'л', 'k' },
        { 'м', 'v' },
        { 'н', 'y' },
        { 'о', 'j' },
        { 'п', 'g' },
        { 'р', 'h' },
        { 'с', 'c' },
        { 'т', 'n' },
        { 'у', 'e' },
        { 'ф', 'a' },
        { 'х', '[' },
        { 'ц', 'w' },
        { 'ч', 'x' },
        { 'ш', 'i' },
        { 'щ', 'o' },
        { 'ъ', ']' },
        { 'ы', 's' },
        { 'ь', 'm' },
        { 'ю', '.' },
        { 'я', 'z' },
        { 'э', '\'' },
        { 'ё', '`' },
        { 'і', 's' }
    }.ToImmutableDictionary();

    /// <summary>
    /// Null returns null. Each character is looked up on its own, and the array is joined back with
    /// no separator.
    /// </summary>
    public static string CyrillicToLatin(string text)
    {
        if (text is null)
        {
            return null;
        }

        var result = text.ToCharArray();
        for (var i = 0; i < result.Length; i++)
        {
            var currentChar = result[i];
            result[i] = CyrillicToLatinMap.TryGetValue(currentChar, out var ruChar)
                ? ruChar
                : currentChar;
        }

        return string.Join(string.Empty, result);
    }

    /// <summary>
    /// Returns true as soon as any character is a key in the table. Null, empty or whitespace-only
    /// text gives false without a lookup.
    /// </summary>
    public static bool NeedTransliterate(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            return text.Any(CyrillicToLatinMap.ContainsKey);

        return false;
    }
}
