/*
 * Event data for one cancelled order; a null client ID is stored as an empty string, and
 * OrderNotExist can still be set after construction.
 */
namespace TradeApp.TradingSystem.Exchanges;

internal sealed class OrderCancelledEventArgs : EventArgs
{
    public OrderCancelledEventArgs(string exchangeOrderID, string clientOrderID)
    {
        ExchangeOrderID = exchangeOrderID;
        ClientOrderID = clientOrderID ?? string.Empty;
    }

    public string ExchangeOrderID { get; init; }

    public string ClientOrderID { get; init; }
    public bool OrderNotExist { get; set; }
}
