namespace TradeApp.Core.HotKeys;

/// <summary>
/// The arguments a hot-key command is created with; Empty for a command that takes none.
/// </summary>
internal sealed class Arguments
{
    internal static Arguments Empty() => new();
}
