/*
 * Contexts a hotkey belongs to, from the DOM and charts to the watchlist, the trade tape and the
 * individual table kinds.
 */
namespace TradeApp.Core.Enums.HotKeys
{
    internal enum HotkeyType
    {
        None,
        DOM,
        Chart,
        Default,
        Watchlist,
        Tables,
        NotificationsTable,
        AlertsTable,
        FinResultsTable,
        DealsTable,
        PositionsTable,
        OrdersTable,
        ListingsTable,
        EquityTable,
        ChartNew,
        TradeTape
    }
}
