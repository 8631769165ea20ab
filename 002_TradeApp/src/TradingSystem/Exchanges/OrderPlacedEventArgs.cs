/*
 * Event data for a placed order, carrying the exchange and client IDs; a null client ID is stored
 * as an empty string.
 */
namespace TradeApp.TradingSystem.Exchanges;

internal sealed class OrderPlacedEventArgs : EventArgs
{
    public OrderPlacedEventArgs(string exchangeOrderID, string clientOrderID)
    {
        ExchangeOrderID = exchangeOrderID;
        ClientOrderID = clientOrderID ?? string.Empty;
    }

    public string ExchangeOrderID { get; init; }

    public string ClientOrderID { get; init; }
}
