/*
 * Line patterns: solid, dashed or dotted.
 */
namespace TradeApp.Core.Enums
{
    internal enum DashStyle
    {
        Solid,
        Dash,
        Dot
    }
}
