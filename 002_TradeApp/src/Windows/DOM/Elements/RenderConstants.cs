/*
 * Holds a shared left text indent value for DOM rendering.
 */
namespace TradeApp.Windows.DOM.Elements;
public class RenderConstants
{
    public const int LeftTextIndent = 4;
}
