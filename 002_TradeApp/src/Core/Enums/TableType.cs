/*
 * Kinds of table the app can show, each tagged with a Description string. No values are assigned
 * explicitly, so member order sets the underlying numbers. Inserting a member shifts every number
 * after it, which changes any value stored or compared as a number.
 */
using System.ComponentModel;

namespace TradeApp.Core.Enums
{
    internal enum TableType
    {
        [Description("FinResultsMenuCaption")]
        FinResults,
        [Description("PositionsMenuCaption")]
        Positions,
        [Description("OrdersMenuCaption")]
        Orders,
        [Description("DealsMenuCaption")]
        Deals,
        [Description("WatchlistMenuCaption")]
        Watchlist,
        [Description("NotificationsMenuCaption")]
        Notfications,
        [Description("AlertsMenuCaption")]
        Alerts,
        [Description("ListingsMenuCaption")]
        Listings,
        [Description("EquityMenuCaption")]
        Equity,
        [Description("AccountsMenuCaption")]
        Accounts
    }
}
