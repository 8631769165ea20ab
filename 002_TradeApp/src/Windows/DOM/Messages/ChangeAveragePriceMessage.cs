namespace TradeApp.Windows.DOM.Messages
{
    /// <summary>
    /// Tells a DOM view that the way its position's average price is counted has changed.
    /// </summary>
    internal readonly struct ChangeAveragePriceMessage
    {
    }
}
