using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradeApp.Core.Extensions;

/// <summary>
/// The text a hot key shows for its key, and back: digits as "0".."9", the plus key as "+",
/// any other key by its name.
/// </summary>
internal static class KeyExtension
{
    private static readonly Dictionary<Key, string> _texts = new()
    {
        { Key.D0, "0" }, { Key.D1, "1" }, { Key.D2, "2" }, { Key.D3, "3" }, { Key.D4, "4" },
        { Key.D5, "5" }, { Key.D6, "6" }, { Key.D7, "7" }, { Key.D8, "8" }, { Key.D9, "9" },
        { Key.Add, "+" },
    };

    public static string ToUnicode(this Key key)
        => _texts.TryGetValue(key, out var text) ? text : key.ToString();

    /// <summary>
    /// Key.None when the text names no key.
    /// </summary>
    public static Key FromUnicode(this string text)
    {
        var pair = _texts.FirstOrDefault(item => item.Value == text);
        if (pair.Value is not null)
            return pair.Key;

        return !string.IsNullOrWhiteSpace(text) && !char.IsDigit(text[0]) && Enum.TryParse(text, true, out Key key) ? key : Key.None;
    }
}
