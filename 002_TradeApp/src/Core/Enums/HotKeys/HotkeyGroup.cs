/*
 * Categories hotkeys are grouped under, with None and Hidden among them.
 */
namespace TradeApp.Core.Enums.HotKeys
{
    internal enum HotkeyGroup
    {
        None,
        Action,
        Trading,
        Timeframe,
        Drawing,
        Centering,
        Scaling,
        Tables,
        Hidden
    }
}
