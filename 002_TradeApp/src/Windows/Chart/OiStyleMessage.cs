/*
 * Wraps one style string that cannot change after construction.
 */
namespace TradeApp.Windows.Chart;

internal sealed class OiStyleMessage
{
    public OiStyleMessage(string style)
    {
        Style = style;
    }

    public string Style { get; }
}
