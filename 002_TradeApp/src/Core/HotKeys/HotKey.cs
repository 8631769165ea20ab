/*
 * Represents a keyboard shortcut as one key plus modifier flags, normalised so that pressing Ctrl,
 * Alt or Shift alone is stored as a modifier with Key.None. Hotkeys are built from key events,
 * parsed from text, or created directly. They compare and hash by the normalised key and modifiers
 * only, so they work as dictionary keys.
 */
using Avalonia.Input;
using System;
using System.Collections.Generic;
using TradeApp.Core.Extensions;

namespace TradeApp.Core.HotKeys
{
    internal sealed class HotKey : IEquatable<HotKey>
    {
        private static readonly Dictionary<Key, KeyModifiers> _keyToModificators = new()
        {
            {Key.LeftCtrl, KeyModifiers.Control},
            {Key.RightCtrl, KeyModifiers.Control},
            {Key.LeftAlt, KeyModifiers.Alt},
            {Key.RightAlt, KeyModifiers.Alt},
            {Key.LeftShift, KeyModifiers.Shift},
            {Key.RightShift, KeyModifiers.Shift}
        };
        private readonly Key _key;
        private readonly KeyModifiers _modifiers;
        public HotKey(Key key, KeyModifiers modifiers)
        {
            // Modifiers is passed by ref so that a modifier key's flag is added to it; e.g.
            // (LeftShift, Control) becomes Key.None with Control | Shift, which equals new
            // HotKey(Control | Shift).
            _key = CalculateKey(key, ref modifiers);
            _modifiers = modifiers;
        }

        private static Key CalculateKey(Key key, ref KeyModifiers modifiers)
        {
            if (_keyToModificators.TryGetValue(key, out KeyModifiers mod))
            {
                modifiers |= mod;
                key = Key.None;
            }

            return key;
        }

        /// <summary>
        /// A modifier held alone (for example Shift while the mouse wheel scales).
        /// </summary>
        public HotKey(KeyModifiers modifier) : this(Key.None, modifier)
        {
        }

        public Key Key => _key;
        public KeyModifiers Modifiers => _modifiers;

        public static HotKey CreateFrom(KeyEventArgs args)
        {
            return new HotKey(args.Key, args.KeyModifiers);
        }

        /// <summary>
        /// Returns null for blank text or for text that names neither a key nor modifiers.
        /// Enum.TryParse accepts comma-separated flags such as "Control, Shift", which is the form
        /// ToString writes.
        /// </summary>
        public static HotKey? Parse(string? str)
        {
            if(string.IsNullOrWhiteSpace(str))
                return null;
            string[] parts = str.Split('+', StringSplitOptions.TrimEntries);
            // A key that is itself '+' splits into three parts: "Control++" gives ["Control", "",
            // ""], which is read as Control plus Key.Add.
            if (parts.Length == 3 && Enum.TryParse(typeof(KeyModifiers), parts[0], out object? res3))
            {
                return res3 is null ? null : new HotKey(Key.Add, (KeyModifiers)res3);
            }
            else if (parts.Length == 2)
            {
                // A lone "+" means Key.Add with no modifiers.
                if (string.Equals(parts[0], parts[1]) && string.IsNullOrWhiteSpace(parts[0]))
                    return new HotKey(Key.Add, 0);

                if (Enum.TryParse(typeof(KeyModifiers), parts[0], out object? res2))
                    return res2 is null ? null : new HotKey(parts[1].FromUnicode(), (KeyModifiers)res2);
            }

            // Reached in every other case: the first part is tried as a key, then as modifiers
            // alone.
            Key resKey = parts[0].FromUnicode();
            if (resKey != Key.None)
                return new HotKey(resKey, 0);
            else
            if (Enum.TryParse(typeof(KeyModifiers), parts[0], out object? res))
                return res is null ? null : new HotKey(Key.None, (KeyModifiers)res);

            return null;
        }


        public override bool Equals(object? obj)
        {
            return ReferenceEquals(this, obj) || Equals(obj as HotKey);
        }

        public bool Equals(HotKey? other)
        {
            return other != null &&
                   Key == other.Key &&
                   Modifiers == other.Modifiers;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine((int)Key, (int)Modifiers);
        }

        public override string ToString()
        {
            // A hotkey with no key and no modifiers prints as an empty string.
            return (_modifiers == KeyModifiers.None ? string.Empty : _modifiers.ToString() + (_key == Key.None ? string.Empty : " + "))
                  + (_key == Key.None ? string.Empty : _key.ToUnicode());
        }
    }
}
