namespace TradeApp.Windows.DOM.Messages
{
    /// <summary>
    /// Request to a DOM view to center its price ladder on the current price.
    /// </summary>
    internal readonly struct DomCenteringMessage
    {
    }
}
