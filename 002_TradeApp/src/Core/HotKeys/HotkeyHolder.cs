using System.Collections.Generic;

namespace TradeApp.Core.HotKeys;

/// <summary>
/// Default hot keys of commands by their short name ("chart", "dom", "quotes"); a name with no
/// default gives null, and the command starts unbound until the user binds it.
/// </summary>
internal sealed class HotkeyHolder
{
    private readonly Dictionary<string, HotKey> _defaults = new(System.StringComparer.Ordinal);

    internal static HotkeyHolder Default { get; } = new();

    internal HotKey? Get(string name) => _defaults.GetValueOrDefault(name);
}
