/*
 * Bus message that pairs a Symbol with a ListingNotificationOffset value from the app
 * configuration enums. Both values are set once through the constructor.
 */
using TradeApp.Models.Configuration.App.Enums;

namespace TradeApp.Core.Bus.Messages.Notifications;

internal readonly struct ListingNotificationMessage
{
    public ListingNotificationMessage(TradeApp.Models.TradingSystem.Symbol symbol, ListingNotificationOffset offset)
    {
        Symbol = symbol;
        Offset = offset;
    }

    public TradeApp.Models.TradingSystem.Symbol Symbol { get; init; }
    
    public ListingNotificationOffset Offset { get; init; }
}
